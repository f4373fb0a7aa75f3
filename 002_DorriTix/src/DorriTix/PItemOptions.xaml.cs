/*
 * Shows the active options of one item as buttons and reports the one the user presses. The caller
 * sets iditem and nameitem before the page loads, because Page_Loaded reads both. LoadItems then
 * queries ARTICULO_OPCION for that item and clears the grid. It adds one button per row, with an
 * image from ImagenOpcion, the price and the description. btn_Click passes the pressed button's
 * comma-joined Tag to SelectOption handlers.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    /// <summary>
    /// Opciones (ARTICULO_OPCION) de un artículo, como botones, en el _mainFrame del TPV.
    /// Al pulsar una opción lanza SelectOption con
    /// "codigo opcion,descripcion opcion,articulo padre,nombre articulo".
    /// </summary>
    public partial class PItemOptions : Page
    {
        /// <summary>
        /// Raised only when at least one handler is attached; the event args' Text carries the
        /// four-field Tag built in LoadItems.
        /// </summary>
        public event DialogEventHandler SelectOption;

        public short iditem;

        public string nameitem;

        private SQLClassFB sqlaccfb;

        private DataTable tbl;

        public PItemOptions()
        {
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            tbl = new DataTable();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Set first so the name shows even if the query fails; LoadItems then adds the row
            // count, e.g. "Pan" with 3 options becomes "Pan (3)".
            lblitem.Text = nameitem;
            LoadItems();
        }

        private void LoadItems()
        {
            try
            {
                // The aliases OPTION_ID and DESOP are the column names read below. Rows come
                // ordered by POSICION, and by description within the same position.
                tbl = sqlaccfb.LoadTable("Select o.CODIGO OPTION_ID, o.DESCRIPCION DESOP, o.PRECIO, o.IMAGEN " +
                                         " from ARTICULO_OPCION o " +
                                         " where o.CODIGO_ART=" + iditem.ToString() + " and o.ACTIVA=1 " +
                                         " order by o.POSICION, o.DESCRIPCION");
                lblitem.Text = nameitem + " (" + tbl.Rows.Count.ToString() + ")";

                // Clearing first keeps a second load from adding a duplicate set of buttons.
                grdbuttons.Children.Clear();
                for (int i = 0; i <= tbl.Rows.Count - 1; i++)
                {
                    string desop = tbl.Rows[i]["DESOP"].ToString();
                    // A null price is shown as 0.
                    decimal precio = Convert.IsDBNull(tbl.Rows[i]["PRECIO"]) ? 0 : Convert.ToDecimal(tbl.Rows[i]["PRECIO"]);

                    Button button = new Button();
                    // Commas in the description and item name become spaces, so the Tag keeps its
                    // four comma-separated fields. For example, option 12 "Sin sal, poco" of item
                    // 5 "Pan" gives "12,Sin sal  poco,5,Pan". A null nameitem leaves the last
                    // field empty.
                    button.Tag = tbl.Rows[i]["OPTION_ID"].ToString() + "," + desop.Replace(",", " ") + "," +
                                 iditem.ToString() + "," + (nameitem ?? string.Empty).Replace(",", " ");

                    DockPanel dockPanel = new DockPanel();
                    Image image = new Image();
                    image.Width = 48;
                    // ImagenOpcion may return null, and then the image area stays blank.
                    image.Source = ImagenOpcion(tbl.Rows[i]["IMAGEN"]);
                    DockPanel.SetDock(image, Dock.Top);

                    TextBlock txtprecio = new TextBlock();
                    txtprecio.FontSize = 11.0;
                    txtprecio.FontWeight = FontWeights.Bold;
                    // The format always gives two decimals, with grouping by the current culture,
                    // e.g. 1234.5 shows as 1,234.50 and 0 as 0.00.
                    txtprecio.Text = precio.ToString("#,#0.00");
                    txtprecio.TextAlignment = TextAlignment.Center;
                    DockPanel.SetDock(txtprecio, Dock.Bottom);

                    TextBlock textBlock = new TextBlock();
                    textBlock.TextWrapping = TextWrapping.Wrap;
                    textBlock.FontSize = 11.0;
                    textBlock.Text = desop;
                    textBlock.Foreground = Brushes.Black;
                    textBlock.TextAlignment = TextAlignment.Center;

                    dockPanel.Children.Add(image);
                    dockPanel.Children.Add(txtprecio);
                    dockPanel.Children.Add(textBlock);

                    button.Margin = new Thickness(2.0);
                    // The style is looked up in this page's own resources; if it is not found, the
                    // cast gives null and the button keeps its default look.
                    button.Style = Resources["ItemButton"] as Style;
                    button.Cursor = Cursors.Hand;
                    button.Click += btn_Click;
                    button.Content = dockPanel;
                    grdbuttons.Children.Add(button);
                }
            }
            catch (Exception ex)
            {
                // Any failure, in the query or while building buttons, ends up here, and buttons
                // already added stay in the grid.
                MessageBox.Show("Opciones del Articulo: " + ex.Message);
            }
        }

        // Imagen de la opción en imgprod; si no la tiene, la genérica de artículo.
        private ImageSource ImagenOpcion(object imagen)
        {
            // A DBNull image converts to an empty string, so the path then names the folder
            // itself. The next check replaces it with the generic image.
            string path = ParametersClass.pathapp + "\\imgprod\\" + Convert.ToString(imagen);
            if (Convert.IsDBNull(imagen) || Convert.ToString(imagen).Trim() == string.Empty || !File.Exists(path))
                path = ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png";
            // If even the generic image is missing, no image is shown rather than an error raised.
            if (!File.Exists(path))
                return null;
            return new BitmapImage(new Uri(path, UriKind.Absolute));
        }

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            DialogEventArgs dialogEventArgs = new DialogEventArgs();
            // Tag was set to a string for every button in LoadItems.
            dialogEventArgs.Text = button.Tag.ToString();
            if (SelectOption != null)
                SelectOption(sender, dialogEventArgs);
        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted by a navigation container;
            // then the button does nothing.
            if (NavigationService != null && NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
