/*
 * Lets the user build one menu order by choosing items group by group, under a per-group item
 * limit. On load, `mostrarGrupos` reads the active menu's groups and creates a button and a detail
 * `StackPanel` for each. Picking a group fills `gridItems` with that group's articles and article
 * options. Picking an item adds a row to `tblitemsMenu` and a line under the group's panel.
 * Clicking a line selects it into `WpnItem`, which delete and note editing then act on. Confirming
 * checks completeness, sorts `tblitemsMenu` by group and sets `swok`; cancelling only clears
 * `swok`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorriTix
{
    public partial class WSelecMenuNuevo : Window
    {
        /// <summary>
        /// Index of the first query row that did not fit in the item grid; `Button_Click` resets it
        /// to 0 and then sets it to the loop's stop index.
        /// </summary>
        private int posibtn = 0;
        /// <summary>
        /// Set to the same stop index as `posibtn` at the end of each group load.
        /// </summary>
        private int posiback = 0;
        private string IdgrupoAct;   // para saber grupo en curso 

        /// <summary>
        /// Must be set before the window loads, because `mostrarGrupos` puts it into the group
        /// query.
        /// </summary>
        public int IdMenu { get; set; }
        public string nombre { get; set; }
        public decimal precio { get; set; }
        SQLClassFB objbd { get; set; }
        private DataTable tblGrupos { get; set; }

        public decimal tcostos { get; set; }
        public int op { get; set; } //1 para la seleccion normal    2 para modificar seleccion
        /// <summary>
        /// Each row holds a group id, an item id, the code in `subopde` and a description that can
        /// carry appended notes. Rows are added in click order; confirming replaces this table with
        /// a copy sorted by `idgrupo`.
        /// </summary>
        public DataTable tblitemsMenu { get; set; }   // acumula el menu seleccionado
        /// <summary>
        /// True only after a confirm that passed the completeness check; load and cancel set it to
        /// false.
        /// </summary>
        public bool swok { get; set; }



        /// <summary>
        /// The currently selected item line. It starts as a detached panel whose `Parent` is null,
        /// and the delete and note handlers read that as "nothing selected".
        /// </summary>
        WrapPanel WpnItem;


        /// <summary>
        /// Builds the empty selection table. A caller using mode 2 can replace it through the
        /// property before the window loads.
        /// </summary>
        public WSelecMenuNuevo()
        {
            InitializeComponent();
            objbd = new SQLClassFB();
            WpnItem = new WrapPanel();
            tblitemsMenu = new DataTable();
            tblitemsMenu.Columns.Add("nrofila", typeof(Int16));
            tblitemsMenu.Columns.Add("idmenu");
            tblitemsMenu.Columns.Add("idgrupo");
            tblitemsMenu.Columns.Add("iditem");
            tblitemsMenu.Columns.Add("subopde");
            tblitemsMenu.Columns.Add("descrip");
            tblitemsMenu.Columns.Add("cant", typeof(Int16));

            op = 1;    // por defecto

        }

        /// <summary>
        /// Parses a colour string such as "#F1ECDF" into a brush; text the converter cannot parse
        /// throws.
        /// </summary>
        private static SolidColorBrush B(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Builds the content of one item button: an image cell that takes the remaining height and
        /// an auto-sized caption row below it.
        /// </summary>
        private FrameworkElement ContenidoItemMenu(string descrip, object imagenVal)
        {
            // --- Panel que llena el botón: imagen + texto abajo ---
            var grid = new Grid();
            // The star row takes whatever height the caption leaves, so long captions shrink the
            // picture rather than overflow the button.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // --- Contenedor imagen recortada (usar Border con ClipToBounds en vez de clip en el botón) ---
            var imgBorder = new Border
            {
                Background = B("#F1ECDF"),
                ClipToBounds = true,
            };

            // `UniformToFill` scales to cover the border, and the border's `ClipToBounds` trims
            // the overflow.
            var img = new Image
            {
                Stretch = Stretch.UniformToFill,   // llena el borde recortando lo que sobre
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            // Tries `imgprod` plus the `IMAGEN` value, then falls back to the default picture. If
            // neither file exists, or loading throws, the image has no source and only the
            // border's background shows.
            try
            {
                // Ruta base siempre existe
                string baseImagePath = ParametersClass.pathapp + @"\imgprod\ArticuloMenu120.fw.png";

                // Construye ruta de la imagen del menú desde DB (campo IMAGEN)
                string maybeFull = (imagenVal != null && imagenVal != System.DBNull.Value)
                                    ? ParametersClass.pathapp + @"\imgprod\" + imagenVal.ToString()
                                    : baseImagePath;

                // Si falla, usa la base
                string resolvedPath = File.Exists(maybeFull) ? maybeFull : baseImagePath;

                if (File.Exists(resolvedPath))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(resolvedPath);
                    // `OnLoad` reads the whole file at `EndInit`, so the file is not kept open
                    // after the bitmap is built.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

                    // Reduce a tamaño “visual” del grid
                    bitmap.DecodePixelWidth = 260;
                    bitmap.EndInit();

                    img.Source = bitmap;
                }
            }
            catch
            {
                // fallback silencioso
            }
            imgBorder.Child = img;
            Grid.SetRow(imgBorder, 0);
            grid.Children.Add(imgBorder);

            // --- Caja de texto abajo cuadrada, blanca, letra grande negrita ---
            var textBorder = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(6, 4,6,5)
            };
            // With `BlockLineHeight`, every wrapped line is exactly 14 units tall, so captions of
            // two or three lines have a predictable height.
            var textBlock = new TextBlock
            {
                Text = descrip,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = B("#1E2B2F"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 14,        // interlínea fija
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            
            textBorder.Child = textBlock;
            Grid.SetRow(textBorder, 1);
            grid.Children.Add(textBorder);
            return grid;
        }

        /// <summary>
        /// Rebuilds both panels from the active menu's group rows. The group buttons go into
        /// `pnlgrupos`, and one `StackPanel` per group goes into `pnldetalle`, whose child 0 is a
        /// header and whose later children are the chosen items.
        /// </summary>
        private void mostrarGrupos()
        {
            // Joining on `menu` with `activo=1` returns no groups if the menu is inactive, which
            // leaves both panels empty.
            tblGrupos = objbd.LoadTable("Select mg.* from Menu_grupo mg  inner join menu m on m.id=mg.id_menu  where m.activo=1 and m.id=" + IdMenu.ToString());

            // Clearing first keeps a repeated load from duplicating buttons and panels.
            pnlgrupos.Children.Clear();
            pnldetalle.Children.Clear();

            for (int i = 0; i <= tblGrupos.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                btn.Height = 65;
                btn.Width = 85;
                btn.HorizontalAlignment = HorizontalAlignment.Left;
                // The image docked on top is given no source, so only the text shows.
                DockPanel dock = new DockPanel();
                Image im = new Image();
                DockPanel.SetDock(im, Dock.Top);
                TextBlock txt = new TextBlock();
                txt.TextWrapping = TextWrapping.Wrap;
                txt.FontSize = 14;
                txt.Text = tblGrupos.Rows[i]["DESCRIP"].ToString();
                txt.TextAlignment = TextAlignment.Center;
                dock.Children.Add(im);
                dock.Children.Add(txt);
                btn.Margin = new Thickness(2);
                btn.Style = this.Resources["ItemButton"] as Style;
                btn.Cursor = Cursors.Hand;
                btn.Content = dock;
                // The tag holds the group id and description, which `Button_Click` splits to set
                // `IdgrupoAct` and the grid header.
                btn.Tag = tblGrupos.Rows[i]["ID"].ToString() + "," + tblGrupos.Rows[i]["DESCRIP"].ToString();
                btn.Click += new RoutedEventHandler(Button_Click);
                pnlgrupos.Children.Add(btn);



                StackPanel stk = new StackPanel();
                // The tag holds id, description and item limit. The add and reload code compare
                // `Children.Count - 1` (the item lines under the header) with the third field.
                stk.Tag = tblGrupos.Rows[i]["ID"].ToString() + "," + tblGrupos.Rows[i]["DESCRIP"].ToString() + "," + tblGrupos.Rows[i]["NRO_ITEMS"].ToString();

                TextBlock txt2 = new TextBlock();
                // The header starts at zero chosen; for example, a group with `NRO_ITEMS` 2 shows
                // "(0/2)".
                txt2.Text = tblGrupos.Rows[i]["DESCRIP"].ToString() + " (0/" + tblGrupos.Rows[i]["NRO_ITEMS"].ToString() + ")";
                txt2.TextAlignment = TextAlignment.Center;
                txt2.Background = (Brush)(new BrushConverter().ConvertFrom("#EAF1F3"));
                txt2.FontSize = 13;
                txt2.FontWeight = FontWeights.SemiBold;
                txt2.Foreground = (Brush)(new BrushConverter().ConvertFrom("#155A70"));
                txt2.Padding = new Thickness(6, 5, 6, 5);
                txt2.Margin = new Thickness(0, 0, 0, 3);
                stk.Children.Add(txt2);

                pnldetalle.Children.Add(stk);
            }

        }

        /// <summary>
        /// Draws the rows already in `tblitemsMenu` (mode 2) under their group panels, using the
        /// same rules as `Btn_Click` but without adding table rows.
        /// </summary>
        private void mostrarSeleccion()
        {
            // Counts drawn lines across all groups; it becomes the middle field of each line's
            // tag.
            int nrofila = 0;
            foreach (DataRow row in tblitemsMenu.Rows)
            {
                foreach (object obj1 in pnldetalle.Children)
                {
                    if (obj1 is StackPanel)
                    {
                        StackPanel pnl1 = (StackPanel)obj1;
                        string[] tags1 = WSelecMenu.SplitTag(pnl1.Tag.ToString());
                        string t0 = row["idgrupo"].ToString();
                        if (tags1[0] == t0)
                        {
                            // When a row's group already has its limit of lines, the method
                            // returns, so no later row of the table is drawn.
                            if ((pnl1.Children.Count - 1).ToString() == tags1[2]) // saber si ya esta lleno el grupo
                                return;

                            // Child 0 is the header. Before the new line is added,
                            // `Children.Count` equals the count including it, so a group of 3
                            // holding 1 item shows "(2/3)".
                            TextBlock txt2 = (TextBlock)(object)pnl1.Children[0];
                            txt2.Text = tags1[1] + " (" + pnl1.Children.Count.ToString() + "/" + tags1[2] + ")";

                            WrapPanel wraitem = new WrapPanel();
                            // Same layout as the tags in `Btn_Click`: item id, row position, and
                            // the `subopde` code.
                            wraitem.Tag = row["iditem"]?.ToString() + "," + nrofila.ToString() + "," + row["subopde"]?.ToString();
                            wraitem.DataContext = row;
                            wraitem.Background = (Brush)(new BrushConverter().ConvertFrom("#FFE7E7F0"));
                            wraitem.MouseDown += Wpnl_MouseDown;
                            wraitem.LostMouseCapture += Wpnl_LostMouseCapture;

                            Image im = new Image();
                            im.Height = 15;
                            im.Margin = new Thickness(20, 0, 0, 0);
                            im.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/imagenes/okitem32.fw.png", UriKind.RelativeOrAbsolute));

                            TextBlock txt3 = new TextBlock();
                            txt3.FontSize = 13;
                            txt3.Margin = new Thickness(5, 0, 0, 0);
                            txt3.Text = row["descrip"].ToString();


                            wraitem.Children.Add(im);
                            wraitem.Children.Add(txt3);

                            pnl1.Children.Add(wraitem);
                            nrofila = nrofila + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once when shown. It clears the item grid, draws the groups, resets the result and
        /// cost, and in mode 2 redraws the existing selection.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            gridItems.Children.Clear();
            lblmenu.Text = nombre;
            mostrarGrupos();
            swok = false;
            tcostos = 0.00m;
            switch (op)
            {
                case 1:
                    break;
                case 2:
                    mostrarSeleccion();    // se debe tener acumulado el tblitemsmenu
                    break;
            }
        }

        /// <summary>
        /// Removes the selected line: it finds the group panel whose id matches the selected line's
        /// parent tag, then the child carrying the selected line's tag.
        /// </summary>
        private void btndel_Click(object sender, RoutedEventArgs e)
        {

            foreach (object obj1 in pnldetalle.Children)
            {
                if (obj1 is StackPanel)
                {
                    StackPanel pnl1 = (StackPanel)obj1;
           
                    // A removed line's `Parent` is null, so a second delete without a new
                    // selection shows the warning.
                    StackPanel pnl2 = (StackPanel)WpnItem.Parent;
                    if (pnl2 == null)
                    {
                        System.Windows.MessageBox.Show("Seleccione el Item a Eliminar!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    // Both tags start with the group id; the parent panel of the line is one of
                    // these group panels.
                    string[] tags1 = pnl1.Tag.ToString().Split(',');
                    string[] tags2 = pnl2.Tag.ToString().Split(',');
                    if (tags1[0] == tags2[0])  // id Grupo
                    {
                        foreach (object obji in pnl1.Children)
                        {
                            if (obji is WrapPanel)
                            {
                                WrapPanel wpnits = (WrapPanel)obji;
                                // `Tag` is typed `object`, so `==` compares references, which
                                // matches the selected panel's own tag string. For a row added
                                // since the last `AcceptChanges`, `Delete` removes it from the
                                // table; for an accepted row it only marks it Deleted.
                                if (wpnits.Tag == WpnItem.Tag)
                                {

                                    ((DataRow)wpnits.DataContext).Delete();

                                    pnl1.Children.Remove(wpnits);   // Remueve el wrap del grupo
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the notes dialog for the selected line and appends the returned text to both the
        /// line and its table row.
        /// </summary>
        private void btnmodificador_Click(object sender, RoutedEventArgs e)
        {
            foreach (object obj in pnldetalle.Children)
            {
                if (obj is StackPanel)
                {
                    StackPanel pnl = (StackPanel)obj;

                    // Only checks for a selection: a null parent means nothing is chosen, and the
                    // handler stops.
                    StackPanel pnl2 = (StackPanel)WpnItem.Parent;
                    if (pnl2 == null)
                    {
                        System.Windows.MessageBox.Show("Seleccione el Item !!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
            }

            // The tag layout is "code,position,subopde".
            string[] tags = WpnItem.Tag.ToString().Split(',');   // iditem    (artiiculo o opciones)

            WnotasNuevo not = new WnotasNuevo();

            // For a plain article `subopde` is "0" and the first field is the article code. For an
            // option the first field is the option code and `subopde` is the article code, so the
            // dialog always receives an article code.
            if (tags[2] == "0")
                not.iditem = Convert.ToInt32(tags[0]);
            else
                not.iditem = Convert.ToInt32(tags[2]);

            not.ShowDialog();
            // An empty `NotasInst` means no notes were entered, and the line is left as it is.
            if (not.NotasInst == "")
                return;

            DataRow fila = (DataRow)WpnItem.DataContext;
            foreach (object obj1 in WpnItem.Children)
            {
                if (obj1 is TextBlock)
                {
                    TextBlock txtitem = (TextBlock)obj1;
                    // Appends only when the text is not already present, so choosing the same note
                    // twice does not duplicate it.
                    if (!txtitem.Text.Contains(not.NotasInst))   // Texto del item
                    {
                        txtitem.Text = txtitem.Text + not.NotasInst;

                        //agregarlo al tbl
                        fila["descrip"] = fila["descrip"].ToString() + not.NotasInst;
                    }
                }
            }
            // Commits pending changes. After this, rows removed by delete are only marked Deleted
            // and stay in the table.
            tblitemsMenu.AcceptChanges();
        }

        /// <summary>
        /// Loads the clicked group's selectable items into `gridItems` and remembers the group in
        /// `IdgrupoAct` for `Btn_Click`.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)  // al seleccionar un grupo
        {
            Button pnl = (Button)sender;
            string[] tags = pnl.Tag.ToString().Split(',');
           
            IdgrupoAct = tags[0];

            // The first part returns the group's plain articles (`cod_op` 0, active, price above
            // zero) with `OPTION_ID` 0. The second returns article options listed for the group.
            // `ORDER BY 3` sorts both together by `LABEL_VALUE`.
            string selectsql = "Select DISTINCT a.CODIGO BUTTON_ID, 0 OPTION_ID,a.DESCRIPCION LABEL_VALUE,'' DESOP, a.IMAGEN   from ARTICULOS a " +
                                             " inner join menu_grupo mg on mg.familia=a.familia inner join Menu_grupo_det  md on md.id_grupo=mg.id" +
                                             " WHERE a.codigo=md.cod_art and md.cod_op=0 and mg.id=" + tags[0] + "  and  a.ACTIVO=1   AND a.PRECIO>0    " +
                                                 " UNION " +
                                                " SELECT PM.CODIGO BUTTON_ID, "+
                                                        " PO.CODIGO OPTION_ID, " +
                                                        " PM.DESCRIPCION LABEL_VALUE, " +
                                                       " PO.DESCRIPCION DESOP, " +
                                                       " PO.IMAGEN " +
                                                " FROM ARTICULOS PM " +
                                               " INNER JOIN ARTICULO_OPCION PO ON PM.CODIGO = PO.CODIGO_ART " +
                                               " inner join menu_grupo mg on mg.familia = PM.familia " +
                                               " inner join Menu_grupo_det md on md.id_grupo = mg.id " +
                                                 " and md.COD_ART = po.CODIGO_ART " +
                                               " WHERE  md.COD_OP <> 0 and md.COD_OP = PO.CODIGO and mg.id =" + tags[0] +
                                             " ORDER BY 3 Asc ";
            DataTable tblitemgrupo = objbd.LoadTable(selectsql);

            try
            {
                posibtn = 0;
                posiback = 0;
                Int16 nrofila = 0;
                Int16 nrocol = 0;

                string tagstr = "";
                string valorlbl = "";

                gridItems.Children.Clear();

                // The count in brackets is every row returned, including any that do not fit in
                // the grid.
                lblgrupo.Text = tags[1] + " [" + tblitemgrupo.Rows.Count.ToString() + "]";

                int i;
                for (i = posibtn; i <= tblitemgrupo.Rows.Count - 1; i++)
                {
                    // For a plain article the tag is "article,label,0". For an option it is
                    // "option,article - option label,article", which `Btn_Click` and the note
                    // handler read through the third field.
                    if (Convert.ToInt32(tblitemgrupo.Rows[i]["OPTION_ID"]) == 0)
                    {
                        valorlbl = tblitemgrupo.Rows[i]["LABEL_VALUE"].ToString();
                        tagstr = tblitemgrupo.Rows[i]["BUTTON_ID"].ToString() + "," + tblitemgrupo.Rows[i]["LABEL_VALUE"].ToString() + "," +
                                    tblitemgrupo.Rows[i]["OPTION_ID"].ToString();
                    }
                    else
                    {
                        valorlbl = tblitemgrupo.Rows[i]["LABEL_VALUE"].ToString() + " - " + tblitemgrupo.Rows[i]["DESOP"].ToString();
                        tagstr = tblitemgrupo.Rows[i]["OPTION_ID"].ToString() + "," + valorlbl + "," + tblitemgrupo.Rows[i]["BUTTON_ID"].ToString();
                    }


                    Button btn = new Button();
                    btn.Tag = tagstr;
                    btn.Margin = new Thickness(2);
                    btn.Style = this.Resources["ItemButtonMenu"] as Style;
                    btn.Cursor = Cursors.Hand;
                    btn.Click += new RoutedEventHandler(Btn_Click);
                    btn.Content = ContenidoItemMenu(valorlbl, tblitemgrupo.Rows[i]["IMAGEN"]);

                    // Fills row by row in the grid's defined columns and rows. With 3 columns and
                    // 2 rows, items 0–2 go in row 0, items 3–5 in row 1, and item 6 hits the
                    // break, so at most 6 buttons appear.
                    if (nrocol <= gridItems.ColumnDefinitions.Count - 1)
                    {

                        Grid.SetColumn(btn, nrocol);
                        nrocol = (short)(nrocol + 1);
                        Grid.SetRow(btn, nrofila);
                    }
                    else
                    {
                        // When the last row is already used, the button just built is not added
                        // and the loop stops.
                        if (nrofila < gridItems.RowDefinitions.Count - 1)
                        {
                            nrofila = (short)(nrofila + 1);
                        }
                        else
                        {
                            nrofila=0;
                            break;
                        }

                        nrocol = 0;

                        Grid.SetColumn(btn, nrocol);
                        nrocol = (short)(nrocol + 1);
                        Grid.SetRow(btn, nrofila);

                    }
                    gridItems.Children.Add(btn);

                }

                // Holds the index of the first row not shown, or the row count when every row fit.
                posibtn = i;
                posiback = i;


            }

            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the clicked item to the current group unless the group is already at its limit.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)   //al hacer clic en un item 
        {
            string wrapnotas="";
            string iditem;
            string descrip;
            string subopde=string.Empty; // para guardar la opcion de seleccion de item
            Button btn = (Button)sender;

            // Tag fields are code, label, and the third field (0 for plain articles, the article
            // code for options).
            string[] tags = WSelecMenu.SplitTag(btn.Tag.ToString());

            iditem =tags[0];
            if (tags[2] != "0")
                iditem =tags[2];

            //   Verificar nro cantiidad de nroitems
            foreach (object obj1 in pnldetalle.Children)
            {
                if (obj1 is StackPanel)
                {
                    StackPanel pnl1 = (StackPanel)obj1;
                    string[] tags1 = WSelecMenu.SplitTag(pnl1.Tag.ToString());

                    // Only the panel of `IdgrupoAct` matches. Before any group is picked,
                    // `IdgrupoAct` is null and nothing is added.
                    if (tags1[0] == IdgrupoAct)  // id Grupo
                    {
                        // `Children.Count - 1` is the number of item lines under the header; equal
                        // to the limit means the group is full and the click is ignored.
                        if ((pnl1.Children.Count - 1).ToString() == tags1[2])
                            return;

                        //Guardar en el tbl los datos 
                        DataRow row = tblitemsMenu.NewRow();
                        // Stores the same fields the tag carries, with a quantity of 1 per click,
                        // so picking an item twice gives two rows.
                        row["idmenu"] = IdMenu;
                        row["idgrupo"] = IdgrupoAct;
                        row["iditem"] = tags[0];
                        row["descrip"] = tags[1] + wrapnotas;
                        row["subopde"] = tags[2];
                        row["cant"] = 1;
                        tblitemsMenu.Rows.Add(row);

                        TextBlock txt2 = (TextBlock)(object)pnl1.Children[0];

                        // Computed before the new line is added, so `Children.Count` already
                        // equals the new total.
                        txt2.Text = tags1[1] + " (" + pnl1.Children.Count.ToString() + "/" + tags1[2] + ")";

                        WrapPanel ItemSelecc = new WrapPanel();
                        // The middle field is the new row's index in the table at the time it was
                        // added.
                        ItemSelecc.Tag = tags[0] + "," + (tblitemsMenu.Rows.Count - 1).ToString()+ "," +tags[2];
                        ItemSelecc.DataContext = row;

                        ItemSelecc.Background = (Brush)(new BrushConverter().ConvertFrom("#FFE7E7F0"));
                        ItemSelecc.MouseDown += Wpnl_MouseDown;
                        ItemSelecc.LostMouseCapture += Wpnl_LostMouseCapture;

                        Image img = new Image();
                        img.Height = 15;
                        img.Margin = new Thickness(20, 0, 0, 0);
                        img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/imagenes/okitem32.fw.png", UriKind.RelativeOrAbsolute));

                        TextBlock txt1 = new TextBlock();
                        txt1.FontSize = 13;
                        txt1.Margin = new Thickness(5, 0, 0, 0);
                        txt1.Text = tags[1] + wrapnotas;

                        ItemSelecc.Children.Add(img);
                        ItemSelecc.Children.Add(txt1);
                        pnl1.Children.Add(ItemSelecc);
                    }
                }
            }
        }

        private void Wpnl_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        private void Wpnl_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Moves the selection: restores the default background on the old line, then highlights
        /// the clicked one. The detached starting panel makes the first reset harmless.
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
        /// Confirms the order, but only if `SeleccionMenu.QueFalta` returns null. Any non-null text
        /// is shown in the message dialog, and the window stays open.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string dato = SeleccionMenu.QueFalta(tblGrupos, tblitemsMenu);

            if (dato != null)
            {
                WdialogmessageNuevo dlgmsg = new WdialogmessageNuevo();
                dlgmsg.btncancel.Visibility = System.Windows.Visibility.Hidden;
                dlgmsg.lblcancel.Visibility = System.Windows.Visibility.Hidden;
                dlgmsg.lblok.Text = "OK";
                dlgmsg.lblmessage.Text = dato;
                dlgmsg.ShowDialog();
                return;
            }

            // The statements after `Close` still run in this handler, so the sorted table and
            // `swok` are set before it returns.
            Close();
            // `DefaultView` shows only current rows, so rows marked Deleted are dropped from the
            // new sorted copy.
            tblitemsMenu.DefaultView.Sort = "idgrupo asc";
            tblitemsMenu = tblitemsMenu.DefaultView.ToTable();
            swok=true;
        }

        /// <summary>
        /// Leaves `tblitemsMenu` unchanged and reports no confirmation through `swok`.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            swok = false;
            Close();
        }
    }
}
