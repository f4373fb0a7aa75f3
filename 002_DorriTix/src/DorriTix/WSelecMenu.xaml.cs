/*
 * Runs a modal picker: a menu's groups are loaded from the database, each group's allowed articles
 * and article options appear as buttons, and each click on one adds a row to tblitemsMenu. The
 * caller sets IdMenu, nombre and op before showing the window. On load, mostrarGrupos builds one
 * group button and one detail StackPanel per group, and with op 2 mostrarSeleccion redraws rows
 * already in tblitemsMenu. Group and item clicks share the current group through IdgrupoAct, and
 * delete and notes act on the highlighted detail row held in WpnItem. swok tells the caller
 * whether the selection passed the completeness check and was accepted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WSelecMenu.xaml
    /// </summary>
    public partial class WSelecMenu : Window
    {
        /// <summary>
        /// Menu id used in the group query and written into every selection row.
        /// </summary>
        public int IdMenu { get; set; }
        /// <summary>
        /// Shown as the window title text in lblmenu on load.
        /// </summary>
        public string nombre { get; set; }
        public decimal precio { get; set; }
        SQLClassFB objbd { get; set; }
        /// <summary>
        /// Group rows of the active menu, reloaded on each load and later passed to
        /// SeleccionMenu.QueFalta to check completeness.
        /// </summary>
        DataTable tblGrupos { get; set; }
        /// <summary>
        /// Reset to zero on every load.
        /// </summary>
        public decimal tcostos { get; set; }
        public int  op { get; set; }//1 consulta, 2 seleccion  
        /// <summary>
        /// Selection result: one row per chosen item, holding menu, group, item code, option parent
        /// code, description and quantity.
        /// </summary>
        public DataTable tblitemsMenu { get; set; }
        /// <summary>
        /// Set true only after the accept button's completeness check passes; set false on load and
        /// on cancel.
        /// </summary>
        public bool swok { get; set; }
        /// <summary>
        /// After a group's buttons are built, both hold the index of the first item that did not
        /// fit in the grid, or the item count if all fit.
        /// </summary>
        int posibtn = 0, posiback = 0;
        /// <summary>
        /// Id of the group whose items are on screen, as text; Btn_Click uses it to find the detail
        /// panel for new rows.
        /// </summary>
        private string IdgrupoAct = "";

        /// <summary>
        /// Detail row currently highlighted. It starts as a detached panel with no Parent, which is
        /// how delete and notes detect that nothing is selected yet.
        /// </summary>
        private WrapPanel WpnItem = new WrapPanel();
        public WSelecMenu()
        {
            InitializeComponent();
            // Database helper used for all queries in this window.
            objbd = new SQLClassFB();
            WpnItem = new WrapPanel();
            tblitemsMenu = new DataTable();
            // The column types not given here default to string, so idgrupo values are compared
            // and sorted as text.
            tblitemsMenu.Columns.Add("nrofila", typeof(Int16));
            tblitemsMenu.Columns.Add("idmenu");
            tblitemsMenu.Columns.Add("idgrupo");
            tblitemsMenu.Columns.Add("iditem");
            tblitemsMenu.Columns.Add("subopde");
            tblitemsMenu.Columns.Add("descrip");
            tblitemsMenu.Columns.Add("cant", typeof(Int16));
            // Defaults to view-only mode; the caller sets 2 to replay existing selections on load.
            op = 1;

        }

        private void mostrarGrupos()
        {
            // The join on menu restricts the result to the given menu only while it is marked
            // active; an inactive menu yields no groups.
            tblGrupos = objbd.LoadTable("Select mg.* from Menu_grupo mg " +
                                        " inner join menu m on m.id=mg.id_menu " +
                                        " where m.activo=1 and m.id=" + IdMenu.ToString());
            // Both panels are rebuilt from scratch, so earlier buttons and picked rows disappear
            // from view, though tblitemsMenu keeps its rows.
            pnlgrupos.Children.Clear();
            pnldetalle.Children.Clear();
            for (int i = 0; i <= tblGrupos.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                btn.Height = 65;
                btn.Width = 85;
                btn.HorizontalAlignment = HorizontalAlignment.Left;


                DockPanel cnt = new DockPanel();
                Image img = new Image();
                DockPanel.SetDock(img, Dock.Top);

                TextBlock texto = new TextBlock();
                texto.TextWrapping = TextWrapping.Wrap;
                texto.FontSize = 14;
                texto.Text = tblGrupos.Rows[i]["DESCRIP"].ToString();
                texto.TextAlignment = TextAlignment.Center;

                cnt.Children.Add(img);
                cnt.Children.Add(texto);
                btn.Margin = new Thickness(2);
                btn.Style = Resources["ItemButton"] as Style;
                btn.Cursor = Cursors.Hand;
                btn.Content = cnt;
                // Tag "ID,DESCRIP" is split on commas in Button_Click, so only the first two
                // comma-separated pieces are used there.
                btn.Tag = tblGrupos.Rows[i]["ID"].ToString() + "," + tblGrupos.Rows[i]["DESCRIP"].ToString();
                btn.Click += new RoutedEventHandler(Button_Click);
                pnlgrupos.Children.Add(btn);

                //Recupero las selecciones del menu
                StackPanel pnl = new StackPanel();
                // Tag "ID,DESCRIP,NRO_ITEMS" is read with SplitTag, which splits at the first and
                // last comma, so a description containing commas still yields the right id and
                // limit.
                pnl.Tag = tblGrupos.Rows[i]["ID"].ToString() + "," + tblGrupos.Rows[i]["DESCRIP"].ToString() + "," + tblGrupos.Rows[i]["NRO_ITEMS"].ToString();
                    TextBlock titulo = new TextBlock();
                    // Header starts at zero chosen items out of the group's NRO_ITEMS limit.
                    titulo.Text = (tblGrupos.Rows[i]["DESCRIP"].ToString() + " (0/" + tblGrupos.Rows[i]["NRO_ITEMS"].ToString() + ")");
                    titulo.TextAlignment = TextAlignment.Center;
                    titulo.Background = (Brush)(new BrushConverter().ConvertFrom("#FF214199"));
                    titulo.FontSize = 15;
                    titulo.FontWeight = FontWeights.Bold;
                    titulo.Foreground = (Brush)(new BrushConverter().ConvertFrom("#FFDCEEEA"));
                    pnl.Children.Add(titulo);
                    pnldetalle.Children.Add(pnl);
                
            }
        }

        /// <summary>
        /// Redraws the rows already in tblitemsMenu under their group panels, the same way
        /// Btn_Click draws a newly picked item.
        /// </summary>
        private void mostrarSeleccion()
        {
            //genero en funcion de la seleccion
            int j = 0;
            // Rows are handled in table order. j counts drawn rows and is stored in each row
            // panel's Tag.
            foreach (DataRow dr in tblitemsMenu.Rows)
            {
                foreach (var item in pnldetalle.Children)
                {
                    if (item is StackPanel)
                    {
                        StackPanel pnl = (StackPanel)item;
                        string[] dato = SplitTag(pnl.Tag.ToString());
                        string cadena = dr["idgrupo"].ToString();
                        if (dato[0] == cadena)
                        {
                            // A group panel holds its header plus one child per item, so Count
                            // minus one is the number of items. When a group is already full, the
                            // whole method returns and later rows are not drawn.
                            if ((pnl.Children.Count-1).ToString()== dato[2]) return;
                            TextBlock titulo = (TextBlock)pnl.Children[0];
                            // Count is taken before the new child is added and includes the
                            // header, so it already equals the new item total; for example, with
                            // the header and one item, Count is 2 and the title becomes "(2/3)"
                            // for a limit of 3.
                            titulo.Text = dato[1] + " (" + (pnl.Children.Count).ToString() + "/" + dato[2] + ")";
                            WrapPanel wpn = new WrapPanel();
                            wpn.Tag = dr["iditem"].ToString() + "," + j.ToString() + "," + dr["subopde"].ToString();
                            // Keeps the table row on the panel so delete and notes can reach it
                            // directly.
                            wpn.DataContext = dr;
                            wpn.Background = (Brush)(new BrushConverter().ConvertFrom("#FFE7E7F0"));
                            wpn.MouseDown += new MouseButtonEventHandler(Wpnl_MouseDown);
                            wpn.LostMouseCapture += new MouseEventHandler(Wpnl_LostMouseCapture);


                            Image img = new Image();
                            img.Height = 15;
                            img.Margin = new Thickness(20, 0, 0, 0);
                            img.Source = new BitmapImage(new Uri("pack://application:,,,/imagenes/okitem32.fw.png"));
                            TextBlock titulo2 = new TextBlock();
                            titulo2.FontSize = 13;
                            titulo2.Margin = new Thickness(5, 0, 0, 0);
                            titulo2.Text = dr["descrip"].ToString();
                            wpn.Children.Add(img);
                            wpn.Children.Add(titulo2);
                            pnl.Children.Add(wpn);
                            j++;
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Shows the menu's groups and, when op is 2, rebuilds the detail from tblitemsMenu before
        /// any user input.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The item grid is emptied because no group has been chosen yet.
            gridItems.Children.Clear();
            lblmenu.Text = nombre;
            mostrarGrupos();
            swok = false;
            tcostos = 0;
            switch (op)
            {
                case 1:
                    {
                        break;
                    }
                case 2:
                    {
                        mostrarSeleccion();
                        break;
                    }
            }
        }
        /// <summary>
        /// Removes the highlighted row from both its group panel and tblitemsMenu.
        /// </summary>
        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            //busco el grupo
            foreach (var item in pnldetalle.Children)
            {
                if (item is StackPanel spn)
                {
                    //Si el Panel corresponde al item
                    StackPanel spnItem = (StackPanel)WpnItem.Parent;
                    // Parent is null while nothing has been clicked yet, and again after the
                    // selected row has been removed, so a second delete shows this message.
                    if (spnItem == null)
                    {
                        MessageBox.Show("Seleccione el Item a Eliminar!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    else
                    {
                        string[] dato = spn.Tag.ToString().Split(',');//panel grupos
                        string[] dato2 = spnItem.Tag.ToString().Split(',');
                        // The first Tag field is the group id on the group panel; the selected
                        // row's parent is that same group panel, so only the matching group is
                        // searched.
                        if (dato[0] == dato2[0])
                        {
                            //Buscar en el detalle del panel grupo
                            foreach (var DetItem in spn.Children)
                            {
                                if (DetItem is WrapPanel wpn)
                                {
                                    // Tag is compared as object, so this matches by reference:
                                    // only the panel whose Tag object is the selected one's
                                    // matches.
                                    if (wpn.Tag == WpnItem.Tag)
                                    {
                                        ((DataRow)wpn.DataContext).Delete();

                                        spn.Children.Remove(wpn);
                                        return;
                                    }
                                }
                            }
                        }
                        else
                            continue;
                    }

                }
            }
        }
        /// <summary>
        /// Opens the notes dialog for the highlighted row and appends the returned text to its
        /// label and description.
        /// </summary>
        private void btnmodificador_Click(object sender, RoutedEventArgs e)
        {
            //busco el grupo
            foreach (var item in pnldetalle.Children)
            {
                if (item is StackPanel spn)
                {
                    //Si el Panel corresponde al item
                    StackPanel spnItem = (StackPanel)WpnItem.Parent;
                    // Checked inside the loop, so the check only happens when pnldetalle holds at
                    // least one StackPanel.
                    if (spnItem == null)
                    {
                        MessageBox.Show("Seleccione el Item !!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
            }


            string[] dato2 = WpnItem.Tag.ToString().Split(',');

            Wnotas wsel = new Wnotas();
            // For a plain article the third Tag field is "0" and the first holds the article code;
            // for an option, the third holds the parent article code. Either way the dialog
            // receives the article code.
            if (dato2[2] == "0")
                wsel.iditem = Convert.ToInt32(dato2[0]);
            else
                wsel.iditem = Convert.ToInt32(dato2[2]);

            wsel.ShowDialog();
            // An empty note means nothing was chosen, so the row is left unchanged.
            if (wsel.NotasInst == "")
                return;

            DataRow fila = (DataRow)WpnItem.DataContext;
            foreach (var item in WpnItem.Children)
            {
                if (item is TextBlock txt)
                {
                    // Skips text that is already present, so choosing the same note twice does not
                    // duplicate it.
                    if (!txt.Text.Contains(wsel.NotasInst))
                    {
                        txt.Text += wsel.NotasInst;
                        fila["descrip"] = fila["descrip"].ToString() + wsel.NotasInst;
                    }
                }
            }

            // Commits every pending change in the table, including earlier deletes, which are
            // removed from it at this point.
            tblitemsMenu.AcceptChanges();
        }

        /// <summary>
        /// Handles a group button: loads that group's articles and options and lays them out as
        /// buttons in gridItems.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string[] cDatos = btn.Tag.ToString().Split(',');
            IdgrupoAct = cDatos[0];
            int idGrupo;
            // A non-numeric id leaves idGrupo at 0.
            int.TryParse(cDatos[0], out idGrupo);
            // The first branch lists active articles of the group's family with a price above
            // zero, registered in the group detail with option 0. The second lists the options
            // named in the group detail for their articles. Both are ordered by label.
            string cSql = "Select DISTINCT a.CODIGO BUTTON_ID, 0 OPTION_ID," +
                         "a.DESCRIPCION LABEL_VALUE,'' DESOP, a.IMAGEN " +
                         "  from ARTICULOS a " +
                         " inner join menu_grupo mg on mg.familia=a.familia inner join Menu_grupo_det " +
                         " md on md.id_grupo=mg.id WHERE a.codigo=md.cod_art and md.cod_op=0 " +
                         " and mg.id=" + idGrupo.ToString() + "  and  a.ACTIVO=1  " +
                         " AND a.PRECIO>0   " +
                         " UNION " +
                         " SELECT PM.CODIGO BUTTON_ID,        " +
                         "PO.CODIGO OPTION_ID,        PM.DESCRIPCION LABEL_VALUE,        PO.DESCRIPCION DESOP,       " +
                         " PO.IMAGEN FROM ARTICULOS PM " +
                         "      INNER JOIN ARTICULO_OPCION PO ON PM.CODIGO = PO.CODIGO_ART " +
                         "      inner join menu_grupo mg on mg.familia = PM.familia " +
                         "      inner join Menu_grupo_det md on md.id_grupo = mg.id" +
                         "      and md.COD_ART = po.CODIGO_ART " +
                         " WHERE md.COD_OP <> 0 and md.COD_OP = PO.CODIGO and mg.id =" + idGrupo.ToString() + " ORDER BY 3 Asc ";

            // This call is outside the try block, so a query failure is not caught by the handler
            // below.
            DataTable tblitems = objbd.LoadTable(cSql);
            try
            {
                posibtn = 0; posiback = 0;
                int k = 0, l = 0, i;
                gridItems.Children.Clear();
                lblgrupo.Text = cDatos[1]+ " ["+ tblitems.Rows.Count.ToString() +"]";
                for (i = posibtn; i <= tblitems.Rows.Count - 1; i++)
                {
                    string cValue = "", cImagen, cLabel;
                    // The Tag layout depends on the row type. A plain article gets
                    // "article,label,0"; an option gets "option,label - option text,article", so
                    // the third field is "0" only for plain articles.
                    if (Convert.ToInt32(tblitems.Rows[i]["OPTION_ID"]) == 0)
                    {
                        cLabel = tblitems.Rows[i]["LABEL_VALUE"].ToString();
                        cValue = tblitems.Rows[i]["BUTTON_ID"].ToString() + "," + tblitems.Rows[i]["LABEL_VALUE"].ToString() + "," + tblitems.Rows[i]["OPTION_ID"].ToString();
                    }
                    else
                    {
                        cLabel = tblitems.Rows[i]["LABEL_VALUE"].ToString() + " - " + tblitems.Rows[i]["DESOP"].ToString();
                        cValue = tblitems.Rows[i]["OPTION_ID"].ToString() + "," + cLabel + "," + tblitems.Rows[i]["BUTTON_ID"].ToString();
                    }
                    
                    Button btnitem = new Button();
                    btnitem.Tag = cValue;
                    DockPanel cntitem = new DockPanel();
                    Image imgitem = new Image();
                    cImagen = ParametersClass.pathapp + "\\imgprod\\" + tblitems.Rows[i]["IMAGEN"].ToString();
                    // A null image column or a missing file both fall back to the default product
                    // picture under the application folder.
                    if (Convert.IsDBNull(tblitems.Rows[i]["IMAGEN"]))
                        imgitem.Source = (ImageSource)new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    else
                    {
                        if (File.Exists(cImagen))
                            imgitem.Source = (ImageSource)new BitmapImage(new Uri(cImagen));
                        else
                            imgitem.Source = (ImageSource)new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    }
                    imgitem.Width = 48;
                    DockPanel.SetDock(imgitem, Dock.Top);

                    TextBlock textoitem = new TextBlock();
                    textoitem.TextWrapping = TextWrapping.Wrap;
                    textoitem.FontSize = 11;
                    textoitem.Text = cLabel;
                    textoitem.Foreground = Brushes.Black;
                    textoitem.TextAlignment = TextAlignment.Left;

                    cntitem.Children.Add(imgitem);
                    cntitem.Children.Add(textoitem);
                    btnitem.Margin = new Thickness(2);
                    btnitem.Style = Resources["ItemButtonMenu"] as Style;
                    btnitem.Cursor = Cursors.Hand;
                    btnitem.Click += new RoutedEventHandler(Btn_Click);
                    btnitem.Height = 85;
                    btnitem.Content = cntitem;
                    // Buttons fill the grid row by row: k is the next column and l the current
                    // row. For example, with 4 columns and 3 rows, items 0 to 11 fill the grid,
                    // and item 12 reaches the last row with no free column, so the loop stops and
                    // later items are not shown.
                    if (k <= gridItems.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btnitem, k);
                        k += 1;
                        Grid.SetRow(btnitem, l);
                    }
                    else
                    {
                        if (l < (gridItems.RowDefinitions.Count - 1))
                            l = l + 1;
                        else
                        {
                            l = 0;
                            break;
                        }
                        k = 0;
                        Grid.SetColumn(btnitem, k);
                        k += 1;
                        Grid.SetRow(btnitem, l);
                    }
                    gridItems.Children.Add(btnitem);
                }
                // i is the index where the loop stopped, so both markers record the first item
                // left out.
                posibtn = i;
                posiback = i;

            }
            catch (Exception ex)
            {
                MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }
        /// <summary>
        /// Handles an item button: adds one selection row for the current group unless that group
        /// already holds its limit.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            string cstrNotas = "";
            string cSql;
            string cNota = string.Empty;

            Button btn = (Button)sender;
            // SplitTag keeps commas inside the label, since only the first and last comma split
            // the Tag.
            string[] cDatos = SplitTag(btn.Tag.ToString());
            cSql = cDatos[0];
            if (cDatos[2] != "0")
                cSql = cDatos[2];

            //Busco panel del grupo seleccionado
            foreach (var item in pnldetalle.Children)
            {
                if (item is StackPanel)
                {
                    StackPanel pnl = (StackPanel)item;
                    string[] dato = SplitTag(pnl.Tag.ToString());
                    if (dato[0] == IdgrupoAct)
                    {
                        // The group is already full, so the click is ignored without a message.
                        if ((pnl.Children.Count - 1).ToString() == dato[2]) return;

                        //SI no se agregaron aun se agregan a la tabla de seleccion de menu
                        DataRow dtrow = tblitemsMenu.NewRow();
                        dtrow["idmenu"] = IdMenu;
                        dtrow["idgrupo"] = IdgrupoAct;
                        dtrow["iditem"] = cDatos[0];
                        dtrow["descrip"] = cDatos[1] + cNota;
                        // subopde holds the parent article code for an option and "0" for a plain
                        // article; the notes dialog relies on this.
                        dtrow["subopde"] = cDatos[2];
                        dtrow["cant"] = 1;
                        tblitemsMenu.Rows.Add(dtrow);

                        TextBlock titulo = (TextBlock)pnl.Children[0];
                        // Same count logic as in mostrarSeleccion: the count before adding, header
                        // included, equals the new item total.
                        titulo.Text = dato[1] + " (" + (pnl.Children.Count).ToString() + "/" + dato[2] + ")";
                        WrapPanel wpn = new WrapPanel();
                        // The middle field is the new row's index in the table at the time it was
                        // added.
                        wpn.Tag = cDatos[0] + "," + (tblitemsMenu.Rows.Count - 1).ToString() + "," + cDatos[2];
                        wpn.DataContext = dtrow;
                        wpn.Background = (Brush)(new BrushConverter().ConvertFrom("#FFE7E7F0"));
                        wpn.MouseDown += new MouseButtonEventHandler(Wpnl_MouseDown);
                        wpn.LostMouseCapture += new MouseEventHandler(Wpnl_LostMouseCapture);

                        Image img = new Image();
                        img.Height = 15;
                        img.Margin = new Thickness(20, 0, 0, 0);
                        img.Source = new BitmapImage(new Uri("pack://application:,,,/imagenes/okitem32.fw.png"));
                        TextBlock titulo2 = new TextBlock();
                        titulo2.FontSize = 13;
                        titulo2.Margin = new Thickness(5, 0, 0, 0);
                        titulo2.Text = cDatos[1] + cNota;
                        wpn.Children.Add(img);
                        wpn.Children.Add(titulo2);
                        pnl.Children.Add(wpn);
                    }
                }
            }

        }

        /// <summary>
        /// Splits a Tag into three parts at its first and last comma: for example, "5,Pollo,
        /// papas,2" gives "5", "Pollo, papas" and "2". The Tag needs at least two commas, or
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        internal static string[] SplitTag(string cTag)
        {
            int ini = cTag.IndexOf(','), fin = cTag.LastIndexOf(',');
            return new string[] { cTag.Substring(0, ini), cTag.Substring(ini + 1, fin - ini - 1), cTag.Substring(fin + 1) };
        }

        private void Wpnl_LostMouseCapture(object sender, MouseEventArgs e)
        {

        }
        private void Wpnl_LostFocus(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Moves the highlight: the previous row goes back to the normal colour and the clicked row
        /// becomes the selection used by delete and notes.
        /// </summary>
        private void Wpnl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WpnItem.Background = (Brush)(new BrushConverter().ConvertFrom("#FFE7E7F0"));
            WrapPanel wpn = (WrapPanel)sender;
            WpnItem = wpn;
            WpnItem.Background = Brushes.Goldenrod;

        }

        private void Wpnl_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Accept button: a non-null message from SeleccionMenu.QueFalta blocks closing and is
        /// shown in a dialog with only an OK button.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string cMsg = SeleccionMenu.QueFalta(tblGrupos, tblitemsMenu);
            if (cMsg != null)
            {
                Wdialogmessage wmsg = new Wdialogmessage();
                wmsg.btncancel.Visibility = Visibility.Collapsed;
                wmsg.lblcancel.Visibility = Visibility.Collapsed;
                wmsg.lblok.Text = "OK";
                wmsg.lblmessage.Text = cMsg;
                wmsg.ShowDialog();
                return;
            }
            // The lines after Close still run within this handler, so the sorted table and swok
            // are set before the caller's ShowDialog returns.
            Close();
            // idgrupo is a text column, so "10" sorts before "9". ToTable copies only current
            // rows, so rows marked Deleted are left out of the result.
            tblitemsMenu.DefaultView.Sort = "idgrupo asc";
            tblitemsMenu = tblitemsMenu.DefaultView.ToTable();
            swok = true;
        }

        /// <summary>
        /// Leaves swok false so the caller can ignore tblitemsMenu.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            swok = false;
            Close();
        }
    }
}
