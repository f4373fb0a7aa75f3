// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// The navigation bar: groups with a header and a list of clickable items, on WPF's ItemsControl.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevExpress.Xpf.NavBar
{
    /// <summary>Barra de navegación: una lista vertical de grupos.</summary>
    public class NavBarControl : ItemsControl
    {
        public ItemCollection Groups
        {
            get { return Items; }
        }
    }

    /// <summary>Grupo: una cabecera en negrita y sus elementos debajo.</summary>
    public class NavBarGroup : HeaderedItemsControl
    {
        public NavBarGroup()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            var cabecera = new FrameworkElementFactory(typeof(ContentPresenter));
            cabecera.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            cabecera.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            cabecera.SetValue(MarginProperty, new Thickness(4, 8, 4, 4));
            panel.AppendChild(cabecera);
            panel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Template = new ControlTemplate(typeof(NavBarGroup)) { VisualTree = panel };
        }
    }

    /// <summary>Elemento: un texto que avisa con Click al pulsarlo.</summary>
    public class NavBarItem : ContentControl
    {
        public event EventHandler Click;

        public NavBarItem()
        {
            Cursor = Cursors.Hand;
            Padding = new Thickness(12, 4, 4, 4);
            Background = System.Windows.Media.Brushes.Transparent;
        }

        public new bool IsVisible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
