// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// Only the types and members DorriTix uses, each built on the nearest WPF control so the
// screens still show and bind on Windows. This file: the XAML namespaces, the core window and
// tab controls, the theme manager and the shared enums.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid.LookUp")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors.Settings")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/navbar", "DevExpress.Xpf.NavBar")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/scheduling", "DevExpress.Xpf.Scheduling")]

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }
}

namespace DevExpress.Data
{
    public enum SummaryItemType { Sum, Count }

    public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }
}

namespace DevExpress.Xpf.Core
{
    /// <summary>Ventana con tema: una Window de WPF.</summary>
    public class ThemedWindow : Window
    {
    }

    /// <summary>Los temas no existen en el sustituto: se anota el nombre y nada más.</summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeNameProperty =
            DependencyProperty.RegisterAttached("ThemeName", typeof(string), typeof(ThemeManager));

        public static void SetThemeName(DependencyObject d, string nombre)
        {
            d.SetValue(ThemeNameProperty, nombre);
        }
    }

    /// <summary>Pestañas: un TabControl.</summary>
    public class DXTabControl : TabControl
    {
        public void RemoveTabItem(DXTabItem item)
        {
            Items.Remove(item);
        }
    }

    /// <summary>Pestaña: un TabItem; con AllowHide verdadero su cabecera lleva un botón que la oculta.</summary>
    public class DXTabItem : TabItem
    {
        private DevExpress.Utils.DefaultBoolean allowHide = DevExpress.Utils.DefaultBoolean.Default;

        public DevExpress.Utils.DefaultBoolean AllowHide
        {
            get { return allowHide; }
            set
            {
                allowHide = value;
                if (value != DevExpress.Utils.DefaultBoolean.True) { HeaderTemplate = null; return; }
                var panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                var texto = new FrameworkElementFactory(typeof(ContentPresenter));
                texto.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
                var cerrar = new FrameworkElementFactory(typeof(Button));
                cerrar.SetValue(ContentControl.ContentProperty, "x");
                cerrar.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
                cerrar.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                    new RoutedEventHandler((s, e) => Visibility = Visibility.Collapsed));
                panel.AppendChild(texto);
                panel.AppendChild(cerrar);
                HeaderTemplate = new DataTemplate { VisualTree = panel };
            }
        }
    }
}
