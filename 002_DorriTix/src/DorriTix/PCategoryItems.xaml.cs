/*
 * Shows the articles of one category as a paged grid of image buttons and reports a click through
 * one of two events. Page_Loaded puts namecate in the label, LoadItems fills the shared table tbl
 * from the database using idcate and tipo, and btnforward_Click then builds the first page of
 * buttons from tbl starting at posibtn. The forward and back handlers keep posibtn at the first
 * table row not yet shown, so each press moves one page. Each button's Tag joins the row's id,
 * label, subop, price and tipo with commas, and btn_Click passes that text on in DialogEventArgs.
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
    /// Interaction logic for PCategoryItems.xaml
    /// </summary>
    public partial class Pcategoryitems : Page
    {
        /// <summary>
        /// Raised by btn_Click when the clicked article, in a category that is not a zero or
        /// negative number, has at least one row in ARTICULO_OPCION; Text holds the button's Tag.
        /// </summary>
        public event DialogEventHandler ShowOptions;

        /// <summary>
        /// Raised when the clicked article has no option rows, or straight away when idcate is a
        /// zero or negative number; Text holds the button's Tag.
        /// </summary>
        public event DialogEventHandler SelectItem;

        /// <summary>
        /// Label text for the category; LoadItems appends the row count to it.
        /// </summary>
        public string namecate;

        /// <summary>
        /// Category key; a value starting with '-' selects one of the fixed lists in LoadItems. It
        /// must be set before the page loads, since Page_Loaded reads it.
        /// </summary>
        public string idcate;

        /// <summary>
        /// "GEN" or "MEN", choosing between the article query and the menu query for ordinary
        /// categories.
        /// </summary>
        public string tipo;

        private SQLClassFB sqlaccfb;


        /// <summary>
        /// Rows behind the buttons; every query aliases its columns to BUTTON_ID, LABEL_VALUE,
        /// IMAGEN, subop, precio and tipo because the paging code reads those names.
        /// </summary>
        private DataTable tbl;


        /// <summary>
        /// Index of the first tbl row not yet placed in the grid; starts at 0 and is moved by both
        /// paging handlers.
        /// </summary>
        private int posibtn;

        /// <summary>
        /// Start row used by btnback_Click; the value stored by btnforward_Click is overwritten
        /// there before it is read.
        /// </summary>
        private int posiback;

        public Pcategoryitems()
        {
            InitializeComponent();
            // Starting with an empty table lets the paging code run with zero rows when no query
            // fills it, as for -12.
            tbl = new DataTable();
            sqlaccfb = new SQLClassFB();
            grdbuttons.Children.Clear();
        }

        /// <summary>
        /// Replaces tbl with the rows for the current category and, in most branches, shows the row
        /// count in lblcate.
        /// </summary>
        private void LoadItems()
        {
            string sqlqry = "";
            try
            {
                // A leading '-' marks a fixed list; a null or empty idcate throws here and ends in
                // the message box below.
                if (!(idcate[0] == '-'))
                {
                    string text = tipo;
                    string text2 = text;
                    if (text2 == "GEN")
                    {
                        // Single quotes in idcate are doubled so the value stays one SQL string
                        // literal.
                        sqlqry = "Select DISTINCT a.CODIGO BUTTON_ID,a.DESCRIPCION LABEL_VALUE, a.IMAGEN ,0 subop, 0.0 precio,'GEN' tipo  from ARTICULOS a  WHERE a.FAMILIA='" + idcate.ToString().Replace("'", "''") + "'  and  a.ACTIVO=1   AND a.PRECIO>0    ORDER BY  a.DESCRIPCION ASC ";
                    }
                    else if (text2 == "MEN")
                    {
                        // Menus need a numeric idcate; Convert.ToInt32 throws on anything else,
                        // which the catch reports.
                        sqlqry = "Select DISTINCT m.ID BUTTON_ID,m.NOMBRE LABEL_VALUE,'' IMAGEN ,0 subop,m.precio,'MEN' tipo  from menu m  INNER join FAMILIASDEARTICULOS f on f.CODIGO = m.FAMILIA   WHERE m.FAMILIA =" + Convert.ToInt32(idcate).ToString() + " and m.ACTIVO = 1  ORDER BY  m.NOMBRE ASC  ";
                    }

                    tbl = sqlaccfb.LoadTable(sqlqry);
                    // For example namecate "Drinks" with 12 rows gives "Drinks(12)".
                    lblcate.Text = namecate + "(" + tbl.Rows.Count.ToString() + ")";
                }
                else
                {
                    DataTable dataTable2 = new DataTable();
                    DataRow[] array = null;
                    switch (Convert.ToInt32(idcate))
                    {
                        case -20:
                            // -20 lists active combo articles with a price, an empty EAN13 code
                            // and at least one component in COMBO_ARTICULOS.
                            sqlqry = "Select DISTINCT a.CODIGO BUTTON_ID,a.DESCRIPCION LABEL_VALUE,a.IMAGEN ,0 subop, 0.0 precio,'GEN' tipo  from ARTICULOS a  WHERE a.ES_COMBO = 1  and trim(a.CODIGOBARRAS_EAN13)= '' and a.OCULTARENTPV = 0  AND a.PRECIO > 0 and a.CODIGO in (select ca.CODIGO_COMBO from COMBO_ARTICULOS ca  group by ca.CODIGO_COMBO having COUNT(ca.COD_ARTICULO) > 0) ORDER BY  a.DESCRIPCION ASC ";
                            tbl = sqlaccfb.LoadTable(sqlqry);
                            lblcate.Text = namecate + "(" + tbl.Rows.Count.ToString() + ")";
                            break;
                        case -10:
                            // -10 ranks articles sold directly (SUBOP_OF = 0) by summed quantity,
                            // highest first.
                            sqlqry = "Select sum(od.qty) as MaxQty,pm.CODIGODEARTICULO BUTTON_ID,pm.DESCRIPCION LABEL_VALUE,pm.IMAGEN ,0 subop, 0.0 precio,'GEN' tipo   from VENTA_DETALLE od   inner Join ARTICULOS pm on (pm.CODIGODEARTICULO = od.ITEM_ID)   wHERE pm.OCULTARENVENTAS = 0 And od.SUBOP_OF = 0  GROUP by pm.CODIGODEARTICULO,pm.DESCRIPCION,pm.IMAGEN  ORDER BY MaxQty DESC ";
                            tbl = sqlaccfb.LoadTable(sqlqry);

                            // Ranks parent articles of sub-option lines, joining on SUBOP_OF cast
                            // to text.
                            sqlqry = " Select sum(od.qty) as MaxQty,pm.CODIGODEARTICULO BUTTON_ID,pm.DESCRIPCION LABEL_VALUE  from VENTA_DETALLE od  inner Join ARTICULOS pm on (pm.CODIGODEARTICULO = cast(od.SUBOP_OF as varchar(31)) )  wHERE pm.OCULTARENVENTAS = 0  and od.SUBOP_OF<>0  GROUP by pm.CODIGODEARTICULO, pm.DESCRIPCION, pm.IMAGEN  ORDER BY MaxQty DESC ";
                            dataTable2 = sqlaccfb.LoadTable(sqlqry);

                            // Parents missing from the first list are appended after it with their
                            // own MaxQty, price 0 and tipo GEN; their IMAGEN stays DBNull, so the
                            // default picture is drawn. This branch leaves lblcate as Page_Loaded
                            // set it.
                            for (int i = 0; i <= dataTable2.Rows.Count - 1; i++)
                            {
                                array = tbl.Select("BUTTON_ID=" + dataTable2.Rows[i]["BUTTON_ID"].ToString());
                                if (array.Length == 0)
                                {
                                    DataRow dataRow = tbl.NewRow();
                                    dataRow["MaxQty"] = dataTable2.Rows[i]["MaxQty"];
                                    dataRow["BUTTON_ID"] = dataTable2.Rows[i]["BUTTON_ID"];
                                    dataRow["LABEL_VALUE"] = dataTable2.Rows[i]["LABEL_VALUE"];
                                    dataRow["subop"] = 0;
                                    dataRow["precio"] = 0.0;
                                    dataRow["tipo"] = "GEN";
                                    tbl.Rows.Add(dataRow);
                                }
                            }

                            break;
                        case -11:
                            // -11 lists enabled instructions of tipo 'I' in ROW_INDEX order,
                            // priced by MAIN_PRICE.
                            tbl = sqlaccfb.LoadTable("Select CODIGO BUTTON_ID,MENU_NAME LABEL_VALUE , IMAGEN , 0 subop, MAIN_PRICE precio, 'GEN' tipo From INSTRUCTIONES   WHERE  MENU_NAME<>'' and ENABLE=1    and tipo='I' oRDER BY ROW_INDEX");
                            lblcate.Text = namecate + "(" + tbl.Rows.Count.ToString() + ")";
                            break;
                        case -12:
                            // -12 loads nothing, so tbl keeps the rows it already held.
                            break;
                        case -13:
                            // -13 lists active sellers by name.
                            tbl = sqlaccfb.LoadTable("Select CODIGO BUTTON_ID,NOMBRE LABEL_VALUE,'' IMAGEN ,0 subop, 0.0 precio,'GEN' tipo From VENDEDORES  WHERE ACTIVO=1  ORDER BY NOMBRE");
                            lblcate.Text = namecate + "(" + tbl.Rows.Count.ToString() + ")";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure only shows a message; tbl keeps whatever it held before.
                MessageBox.Show("Cargar Items Cate " + ex.Message);
            }
        }

        /// <summary>
        /// Routes a click either to ShowOptions or to SelectItem, deciding by the category and by
        /// whether the article has option rows.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            DialogEventArgs dialogEventArgs = new DialogEventArgs();
            string[] array = button.Tag.ToString().Split(',');
            // Non-numeric ids and positive numbers count as ordinary categories; zero or negative
            // numbers skip the option lookup. Example: idcate "-13" parses to -13, so a seller
            // button goes straight to SelectItem.
            if (!long.TryParse(idcate, out long codecate) || codecate > 0)
            {
                // array[0] is the BUTTON_ID taken from the Tag and goes into the SQL unquoted.
                string sqlqry = "SELECT PM.DESCRIPCION LABEL_VALUE,PO.DESCRIPCION DESOP, PO.PRECIO, PM.CODIGO BUTTON_ID,PO.CODIGO FROM ARTICULOS PM  INNER JOIN ARTICULO_OPCION PO ON PM.CODIGO = PO.CODIGO_ART  WHERE PM.CODIGO=" + array[0];
                DataTable dataTable = sqlaccfb.LoadTable(sqlqry);
                if (dataTable.Rows.Count != 0)
                {
                    dialogEventArgs.Text = button.Tag.ToString();
                    ShowOptions(sender, dialogEventArgs);
                }
                else
                {
                    dialogEventArgs.Text = button.Tag.ToString();
                    SelectItem(sender, dialogEventArgs);
                }
            }
            else
            {
                dialogEventArgs.Text = button.Tag.ToString();
                SelectItem(sender, dialogEventArgs);
            }
        }



        /// <summary>
        /// Sets the bare name first; LoadItems then appends the count, and the forward handler
        /// draws the first page because posibtn starts at 0.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            lblcate.Text = namecate;
            LoadItems();
            btnforward_Click(sender, e);
        }



        /// <summary>
        /// Draws the page that begins at posibtn and moves posibtn past it.
        /// </summary>
        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int val = 0;
                int num = 0;
                // When every row has already been shown the grid is left as is, so a press on the
                // last page keeps it.
                if (posibtn < tbl.Rows.Count)
                    grdbuttons.Children.Clear();
                int i = posibtn;
                for (; i <= tbl.Rows.Count - 1; i++)
                {
                    // Picture file named by IMAGEN under the imgprod folder of
                    // ParametersClass.pathapp.
                    string path = ParametersClass.pathapp + "\\imgprod\\" + tbl.Rows[i]["IMAGEN"].ToString();
                    Button button = new Button();
                    button.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," + tbl.Rows[i]["subop"].ToString() + "," + tbl.Rows[i]["precio"].ToString() + "," + tbl.Rows[i]["tipo"].ToString();
                    DockPanel dockPanel = new DockPanel();
                    Image image = new Image();
                    // A DBNull IMAGEN or a missing file falls back to the default article picture.
                    if (Convert.IsDBNull(tbl.Rows[i]["IMAGEN"]))
                        image.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    else
                    {
                        if (File.Exists(path))
                            image.Source = new BitmapImage(new Uri(path));
                        else
                            image.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    }


                    image.Width = 48;
                    DockPanel.SetDock(image, Dock.Top);
                    TextBlock textBlock = new TextBlock();
                    textBlock.TextWrapping = TextWrapping.Wrap;
                    textBlock.FontSize = 11.0;
                    textBlock.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                    textBlock.Foreground = Brushes.Black;
                    textBlock.TextAlignment = TextAlignment.Left;
                    dockPanel.Children.Add(image);
                    dockPanel.Children.Add(textBlock);
                    button.Margin = new Thickness(2.0);
                    button.Style = Resources["ItemButton"] as Style;
                    button.Cursor = Cursors.Hand;
                    button.Click += btn_Click;
                    button.Content = dockPanel;
                    // Buttons fill a grid row left to right, then the next grid row starts at
                    // column 0. When the last grid row is full the loop stops without placing row
                    // i, so i is the first row of the next page. Example with 4 columns and 2
                    // rows: rows 0–7 are placed and the loop stops at i = 8.
                    if (val <= grdbuttons.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(button, val);
                        val++;
                        Grid.SetRow(button, num);
                    }
                    else
                    {
                        if (num < grdbuttons.RowDefinitions.Count - 1)
                            num++;
                        else
                        {
                            num = 0;
                            break;
                        }

                        val = 0;
                        Grid.SetColumn(button, val);
                        val++;
                        Grid.SetRow(button, num);
                    }

                    grdbuttons.Children.Add(button);
                }

                // posibtn now points past the drawn page, or equals the row count when the table
                // ran out.
                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the page before the current one, assuming 28 buttons per page; it lines up with
        /// forward paging only when the grid holds 28 cells.
        /// </summary>
        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int val = 0;
            int num = 0;
            // Example: after the second page posibtn is 56, so (55 / 28 - 1) * 28 = 0; a partial
            // last page ending at 40 also gives (39 / 28 - 1) * 28 = 0.
            posiback = ((posibtn - 1) / 28 - 1) * 28;
            // On the first page the result is -28 and nothing changes.
            if (posiback < 0)
                return;
            grdbuttons.Children.Clear();

            int i = posiback;
            for (; i <= tbl.Rows.Count - 1; i++)
            {
                Button button = new Button();
                button.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," + tbl.Rows[i]["subop"].ToString() + "," + tbl.Rows[i]["precio"].ToString() + "," + tbl.Rows[i]["tipo"].ToString();
                DockPanel dockPanel = new DockPanel();
                Image image = new Image();
                // Pictures here come from FotosArt under the program folder, looked up by
                // BUTTON_ID as .jpg, then .png, with fotoprod.png as fallback; IMAGEN only decides
                // whether to look.
                if (Convert.IsDBNull(tbl.Rows[i]["IMAGEN"]))
                    image.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/fotoprod.png", UriKind.Absolute));
                else
                {
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "FotosArt\\" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".jpg"))
                        image.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".jpg", UriKind.Absolute));
                    else if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "FotosArt\\" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".png"))
                        image.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".png", UriKind.Absolute));
                    else
                        image.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/fotoprod.png", UriKind.Absolute));
                }

                image.Width = 40.0;
                DockPanel.SetDock(image, Dock.Top);
                TextBlock textBlock = new TextBlock();
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.FontSize = 11.0;
                textBlock.Foreground = Brushes.Black;
                textBlock.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                textBlock.TextAlignment = TextAlignment.Left;
                dockPanel.Children.Add(image);
                dockPanel.Children.Add(textBlock);
                button.Margin = new Thickness(2.0);
                button.Style = Resources["ItemButton"] as Style;
                button.Cursor = Cursors.Hand;
                button.Click += btn_Click;
                button.Content = dockPanel;
                // Same placement as in btnforward_Click, so the page stops after the grid's last
                // cell.
                if (val <= grdbuttons.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(button, val);
                    val++;
                    Grid.SetRow(button, num);
                }
                else
                {
                    if (num < grdbuttons.RowDefinitions.Count - 1)
                        num++;
                    else
                    {
                        num = 0;
                        break;
                    }

                    val = 0;
                    Grid.SetColumn(button, val);
                    val++;
                    Grid.SetRow(button, num);
                }

                grdbuttons.Children.Add(button);
            }

            // Forward paging resumes from the row after this page; posiback keeps the page start.
            posibtn = i;
        }
    }
}
