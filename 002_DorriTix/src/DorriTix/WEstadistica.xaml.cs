/*
 * Hosts statistics pages as closable tabs in tabCTROpciones, each page shown inside a Frame. Every
 * navigation click builds its page, sets its Title and asks OpcionCargada whether a tab with that
 * header already exists; if so that tab is focused, otherwise a new tab is added and selected. The
 * header text is therefore the only key that keeps one tab per page. Hiding a tab removes it
 * through DtabIva_IsVisibleChanged, which stops acting once swclose is set on closing.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.NavBar;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WEstadistica.xaml
    /// </summary>
    public partial class WEstadistica : Window
    {
        /// <summary>
        /// Every tab this window adds is of this type, and OpcionCargada casts each item to it to
        /// read its header.
        /// </summary>
        public class MyCustomTabItem : DXTabItem
        {
            public void MyCustomInitFunction() { }
        }

        /// <summary>
        /// Stays false until Window_Closing sets it, after which visibility changes no longer
        /// remove tabs.
        /// </summary>
        private bool swclose;
        public WEstadistica()
        {
            InitializeComponent();
            swclose = false;
        }

        private bool OpcionCargada(string stitulo)
        {
            //Comprobamos si ya tenemos cargada la opción y nos vamos a ella
            if (tabCTROpciones.Items.IsEmpty) return false;

            for (int i = 0; i <= tabCTROpciones.Items.Count - 1; i++)
            {
                MyCustomTabItem myctrlitem = tabCTROpciones.Items[i] as MyCustomTabItem;
                // Matches on exact header text, so two different pages given the same Title would
                // share one tab.
                if (stitulo == myctrlitem.Header.ToString())
                {
                    tabCTROpciones.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }
        private void navBarItem1_Click(object sender, EventArgs e)
        {
            // The page is built before the duplicate check because its Title is the lookup key;
            // when the tab already exists this instance is simply discarded.
            var ctr = new PIVAFiscal();
            ctr.op = 1;
            ctr.Title = "IVA Ordenes";
            if (OpcionCargada(ctr.Title)) return;

            var itemtab = new MyCustomTabItem();
            // Without this subscription, a hidden tab would remain in Items and still match
            // OpcionCargada.
            itemtab.IsVisibleChanged += DtabIva_IsVisibleChanged;

            Frame frame = new Frame();
            itemtab.Header = ctr.Title;
            // Allowing hide gives the tab a close action; the resulting visibility change is what
            // triggers removal.
            itemtab.AllowHide = DevExpress.Utils.DefaultBoolean.True;
            frame.NavigationService.Navigate(ctr);
            itemtab.Content = frame;

            //Agregamos el tab a la pantalla
            tabCTROpciones.Items.Add(itemtab);
            //Movemos el foco a la ultima página añadida
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;

        }

        private void DtabIva_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (swclose == true) return;
            MyCustomTabItem tabItem = sender as MyCustomTabItem;
            // Only the change to invisible removes the tab; becoming visible again is ignored.
            if (tabItem.IsVisible == false)
            {
                tabCTROpciones.RemoveTabItem(tabItem);
            }
        }

        private void navBarItem3_Click(object sender, EventArgs e)
        {

        }

        private void navBarItem5_Click(object sender, EventArgs e)
        {

        }

        private void navBarItem6_Click(object sender, EventArgs e)
        {

        }

        private void navBarItem8_Click(object sender, EventArgs e)
        {
            var ctr = new PEstadisticas();
            ctr.Title = "Resumenes";
            if (OpcionCargada(ctr.Title)) return;

            var itemtab = new MyCustomTabItem();
            itemtab.IsVisibleChanged += DtabIva_IsVisibleChanged;

            Frame frame = new Frame();
            itemtab.Header = ctr.Title;
            itemtab.AllowHide = DevExpress.Utils.DefaultBoolean.True;
            frame.NavigationService.Navigate(ctr);
            itemtab.Content = frame;

            //Agregamos el tab a la pantalla
            tabCTROpciones.Items.Add(itemtab);
            //Movemos el foco a la ultima página añadida
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;

        }
        /// <summary>
        /// Abre el panel de control.
        /// </summary>
        private void navBarPanel_Click(object sender, EventArgs e)
        {
            AbrirDashboard();
        }

        /// <summary>
        /// Carga el panel de control como pestaña (una sola: si ya está abierta, la enfoca).
        /// </summary>
        private void AbrirDashboard()
        {
            var ctr = new PDashboard();
            ctr.Title = "Panel de control";
            // Reuses the open dashboard tab, so at most one "Panel de control" tab exists.
            if (OpcionCargada(ctr.Title)) return;

            var itemtab = new MyCustomTabItem();
            itemtab.IsVisibleChanged += DtabIva_IsVisibleChanged;

            Frame frame = new Frame();
            itemtab.Header = ctr.Title;
            itemtab.AllowHide = DevExpress.Utils.DefaultBoolean.True;
            frame.NavigationService.Navigate(ctr);
            itemtab.Content = frame;

            tabCTROpciones.Items.Add(itemtab);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing first guarantees the dashboard is the only tab, at index 0, when the window
            // opens.
            tabCTROpciones.Items.Clear();
            AbrirDashboard();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            swclose = true;
        }
    }
}
