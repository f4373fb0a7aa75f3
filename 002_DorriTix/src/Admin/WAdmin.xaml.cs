/*
 * Hosts a set of configuration pages as tabs. Each nav bar click handler builds its page and asks
 * OpcionCargada whether a tab titled with that page's Title already exists; if one does, it is
 * only selected. Otherwise the page is wrapped in a Frame inside a new MyCustomTabItem, which is
 * added to tabCTROpciones and selected. Every tab shares one IsVisibleChanged handler that removes
 * the tab once it becomes invisible, and the swclose flag, raised when the window starts closing,
 * turns that removal off. Window_Loaded empties the tab control and shows or hides three nav items
 * according to ParametersClass.TienePermiso.
 */
using DevExpress.Xpf.Core;
using DorriTix;
using System.Windows;
using System.Windows.Controls;

namespace DorriTix.Admin
{
    /// <summary>
    /// Lógica de interacción para WAdmin.xaml
    /// </summary>
    public partial class WAdmin : Window
    {

        /// <summary>
        /// Set only by Window_Closing; while it is true, Dtabempresa_IsVisibleChanged leaves tabs
        /// alone, so tabs that turn invisible as the window shuts down are not removed one by one.
        /// </summary>
        bool swclose;


        /// <summary>
        /// InitializeComponent creates the XAML-declared controls, including tabCTROpciones, before
        /// any handler can use them; swclose starts false so hidden tabs are removed during normal
        /// use.
        /// </summary>
        public WAdmin()
        {
            InitializeComponent();
            swclose = false;
        }

        /// <summary>
        /// Devuelve true si ya existe una pestaña con ese título. Si existe, además la selecciona.
        /// </summary>
        private bool OpcionCargada(string stitulo)
        {
            // An empty tab control cannot contain a match; the loop below would also return false,
            // so this is only a shortcut.
            if (tabCTROpciones.Items.IsEmpty) return false;
            // Scans from index 0 to Count - 1. With tabs titled A, B and C and stitulo B, it stops
            // at i = 1, selects that tab and returns true. The comparison is the ordinal,
            // case-sensitive string == against each header's ToString().
            for (int i = 0; i <= tabCTROpciones.Items.Count - 1; i++)
            {
                MyCustomTabItem tabact = tabCTROpciones.Items[i] as MyCustomTabItem;
                if (stitulo == tabact.Header.ToString())
                {
                    tabCTROpciones.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the page built by PDatosEmpresa. Window_Loaded shows this nav item only with
        /// CFG_EMPRESA, and the click itself checks no permission.
        /// </summary>
        private void navBarItem1_Click(object sender, System.EventArgs e)
        {
            // The page is created first because its Title is the key for the duplicate check; when
            // the tab already exists, this instance is simply dropped.
            PDatosEmpresa ppage = new PDatosEmpresa();
            // Returning here keeps one tab per title and brings the existing tab to the front.
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            // Hooks the shared handler that removes this tab from tabCTROpciones when it stops
            // being visible.
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            // The Frame hosts the page by navigation, which is how a WPF Page gets placed inside a
            // window; the frame, not the page, becomes the tab's content.
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            // Add appends, so the new tab sits at Count - 1. With two tabs already open, it lands
            // at index 2 and is selected.
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;

        }

        /// <summary>
        /// Opens PConfigPermisos only for users holding CFG_USUARIOS; without it the click returns
        /// with no message. Window_Loaded also hides this item for such users, so this is a second
        /// check.
        /// </summary>
        private void navBarItemPermisos_Click(object sender, System.EventArgs e)
        {
            if (!ParametersClass.TienePermiso("CFG_USUARIOS")) return;
            PConfigPermisos ppage = new PConfigPermisos();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PCierresCaja only with CAJA_HISTORIAL, the same permission Window_Loaded uses to
        /// show or hide the item.
        /// </summary>
        private void navBarItemCierres_Click(object sender, System.EventArgs e)
        {
            if (!ParametersClass.TienePermiso("CAJA_HISTORIAL")) return;
            PCierresCaja ppage = new PCierresCaja();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PReservas with no permission check and no visibility rule in Window_Loaded.
        /// </summary>
        private void navBarItemReservas_Click(object sender, System.EventArgs e)
        {
            PReservas ppage = new PReservas();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Shared by every tab these handlers create; sender is the tab whose IsVisible changed.
        /// </summary>
        private void Dtabempresa_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // While the window is closing, tabs stay in the control instead of being removed.
            if (swclose)
                return;
            MyCustomTabItem tabemp = sender as MyCustomTabItem;
            // Only a change to invisible removes the tab. The change to visible, when a new tab is
            // added and shown, falls through with nothing to do.
            if (!tabemp.IsVisible)
            {
                tabCTROpciones.RemoveTabItem(tabemp);
            }
        }

        /// <summary>
        /// Opens PConfigRegional. Here the visibility handler is hooked before the Header and Frame
        /// are set, which makes no difference because the tab is not in tabCTROpciones until Add.
        /// </summary>
        private void navBarItem2_Click(object sender, System.EventArgs e)
        {
            PConfigRegional ppage = new PConfigRegional();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Clears tabCTROpciones so every option starts without a tab. It then ties the visibility
        /// of three nav items to CAJA_HISTORIAL, CFG_USUARIOS and CFG_EMPRESA, while the other
        /// items keep whatever visibility the XAML gives them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tabCTROpciones.Items.Clear();
            navBarItemCierres.IsVisible = ParametersClass.TienePermiso("CAJA_HISTORIAL");
            navBarItemPermisos.IsVisible = ParametersClass.TienePermiso("CFG_USUARIOS");
            // Datos de la empresa: solo si tienes permiso. Sin él, la opción no aparece.
            navBarItem1.IsVisible = ParametersClass.TienePermiso("CFG_EMPRESA");
        }

        /// <summary>
        /// Raising swclose here stops Dtabempresa_IsVisibleChanged from removing tabs for the rest
        /// of the window's life.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            swclose = true;
        }

        /// <summary>
        /// Opens PConfigZonas with the same tab steps as navBarItem1_Click; no permission is
        /// checked.
        /// </summary>
        private void navBarItem7_Click(object sender, System.EventArgs e)
        {
            PConfigZonas ppage = new PConfigZonas();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigMesas; no permission is checked.
        /// </summary>
        private void navBarItem3_Click(object sender, System.EventArgs e)
        {
            PConfigMesas ppage = new PConfigMesas();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PComandero; no permission is checked.
        /// </summary>
        private void navBarItemComandero_Click(object sender, System.EventArgs e)
        {
            PComandero ppage = new PComandero();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigImpresoras; no permission is checked.
        /// </summary>
        private void navBarItem4_Click(object sender, System.EventArgs e)
        {
            PConfigImpresoras ppage = new PConfigImpresoras();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigUsuarios; unlike navBarItemPermisos, it checks no permission.
        /// </summary>
        private void navBarItem5_Click(object sender, System.EventArgs e)
        {
            PConfigUsuarios ppage = new PConfigUsuarios();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigClientes; no permission is checked.
        /// </summary>
        private void navBarItem6_Click(object sender, System.EventArgs e)
        {
            PConfigClientes ppage = new PConfigClientes();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigFamilias; no permission is checked.
        /// </summary>
        private void navBarItem9_Click(object sender, System.EventArgs e)
        {
            PConfigFamilias ppage = new PConfigFamilias();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PModificadores; no permission is checked.
        /// </summary>
        private void navBarItem10_Click(object sender, System.EventArgs e)
        {
            PModificadores ppage = new PModificadores();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// navBarItem12 builds the same page type. When both instances report the same Title,
        /// clicking the second item only selects the tab opened by the first.
        /// </summary>
        private void navBarItem8_Click(object sender, System.EventArgs e)
        {
            PConfigArticulos ppage = new PConfigArticulos();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Same steps and page type as navBarItem8_Click, so the two items share one tab whenever
        /// their pages' titles match.
        /// </summary>
        private void navBarItem12_Click(object sender, System.EventArgs e)
        {
            PConfigArticulos ppage = new PConfigArticulos();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// Opens PConfigMenus; no permission is checked.
        /// </summary>
        private void navBarItem11_Click(object sender, System.EventArgs e)
        {
            PConfigMenus ppage = new PConfigMenus();
            if (OpcionCargada(ppage.Title))
                return;
            MyCustomTabItem tabpagina = new MyCustomTabItem();
            Frame fnavegar = new Frame();
            tabpagina.Header = ppage.Title;
            tabpagina.AllowHide = DevExpress.Utils.DefaultBoolean.False;
            tabpagina.IsVisibleChanged += Dtabempresa_IsVisibleChanged;
            fnavegar.NavigationService.Navigate(ppage);
            tabpagina.Content = fnavegar;
            tabCTROpciones.Items.Add(tabpagina);
            tabCTROpciones.SelectedIndex = tabCTROpciones.Items.Count - 1;
        }

        /// <summary>
        /// DXTabItem subclass used for every tab here; OpcionCargada and the visibility handler
        /// cast items and senders to it. It adds only an empty method.
        /// </summary>
        public class MyCustomTabItem : DXTabItem
        {
            /// <summary>
            /// Empty body, so calling it has no effect.
            /// </summary>
            public void MyCustomInitFunction()
            {
            }
        }
    }
}
