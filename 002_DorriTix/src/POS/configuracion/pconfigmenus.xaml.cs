/*
 * Lets the user build sales menus from article families and save them to the menu, menu_grupo and
 * menu_grupo_det tables. trFamilias holds a three-level tree of general families, their active
 * articles and each article's active options, and trMenus lists the stored menus. Double-clicking
 * a family, or loading a stored menu in mostrarMenu, adds a group panel to row 3 of gridconfig.
 * Each panel is a StackPanel tagged with the family code, with a fixed child layout that validar
 * and btnok_Click read back by position. The fields op, id and columna carry the new/edit mode,
 * the edited menu's id and the last occupied column between handlers, and mostrarFamilias must run
 * before mostrarMenu because panels are built from trFamilias nodes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DevExpress.Xpf.Editors;
using System.Text.RegularExpressions;
using DevExpress.Xpf.Grid;
using System.Windows.Controls.Primitives;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para pconfigmenus.xaml
    /// </summary>

    public partial class PConfigMenus : Page
    {
        private static readonly Regex _regex = new Regex("^([,|.]?[0 - 9])+$");

        /// <summary>
        /// Database helper used for every query; LoadTable returns a DataTable that the code reads
        /// by column name.
        /// </summary>
        SQLClassFB objbd;
        StackPanel pnlGrp; // creando un panel para que contenga las condiciones de edicion
        /// <summary>
        /// Grid column of the rightmost group panel in row 3, or -1 when none; each new panel goes
        /// to columna + 1, and the double-click handler stops adding once it reaches 3, so at most
        /// four panels are placed that way.
        /// </summary>
        int columna;  // numero de columna  contenedo de hijos en la grilla
        /// <summary>
        /// Save mode read by validar and btnok_Click: 1 inserts a new menu, 2 updates the menu
        /// whose key is in id.
        /// </summary>
        int op; // opcion de guardado
        /// <summary>
        /// Key of the menu being edited or deleted, set from the selected trMenus node in
        /// mostrarMenu and btelim_Click and used in the WHERE clauses of the update and delete
        /// statements.
        /// </summary>
        int id; // id de cada registro a editar
        /// <summary>
        /// While true, trMenus_SelectedItemChanged ignores selection changes, so filling the menu
        /// tree during loading does not trigger a reload of the form; Page_Loaded clears it at the
        /// end.
        /// </summary>
        Boolean swcarga; // controla la carga de datos por coodigo
        public PConfigMenus()
        {
            InitializeComponent();
            // Starts in "new" mode with no group panels placed; swcarga stays true until
            // Page_Loaded has filled both trees.
            objbd = new SQLClassFB();
            columna = -1;
            op = 1;
            swcarga = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Families must be loaded first: mostrarMenu builds its panels by looking up
            // trFamilias top-level nodes, and with an empty tree no stored group would get a
            // panel.
            mostrarFamilias(); // muestra las familias productos
            mostrarMenus(); // muestra los menus
            // Returns at once when nothing is selected in trMenus, leaving the page in the state
            // the constructor set.
            mostrarMenu();
            pnlgrupo.Visibility = Visibility.Collapsed;
            // Row 0 keeps pnlgrupo out of row 3, the only row the other methods scan when
            // counting, saving or clearing group panels.
            Grid.SetColumn(pnlgrupo, 0);
            Grid.SetRow(pnlgrupo, 0);
            // From here on, selecting a menu in trMenus reloads the form through mostrarMenu.
            swcarga = false;
        }
        // muestra las familias en el control para su seleccion
        private void mostrarFamilias()
        {
            int i;
            trFamilias.Nodes.Clear();
            // The menu's own family is chosen from families of type MEN, while the tree below only
            // shows type GEN families, whose articles make up the groups.
            cmbfamilia.ItemsSource = objbd.LoadTable("select codigo,descripcion from familiasdearticulos where ocultarenventas=0 and tipo='MEN' order by descripcion ").DefaultView;
            DataTable tablafaop = objbd.LoadTable("SELECT o.CODIGO,o.DESCRIPCION, o.CODIGO_ART  from ARTICULOS a " +
                            " INNER join ARTICULO_OPCION o on o.CODIGO_ART = a.CODIGO " +
                            "  where o.ACTIVA = 1 " +
                            " Order by o.CODIGO_ART, o.DESCRIPCION");
            DataTable rsfami = objbd.LoadTable("select codigo,descripcion from familiasdearticulos where ocultarenventas=0 and tipo='GEN' order by descripcion");
            DataTable tablaart = objbd.LoadTable("SELECT a.CODIGO,a.DESCRIPCION, f.DESCRIPCION familia  from ARTICULOS a " +
                            " INNER join FAMILIASDEARTICULOS f on f.CODIGO = a.FAMILIA " +
                            " where f.OCULTARENVENTAS = 0 and  f.tipo='GEN' and a.ACTIVO=1 " +
                            " Order by f.DESCRIPCION, a.DESCRIPCION");

            for (i = 0; i <= rsfami.Rows.Count - 1; i++)
            {
                TreeListNode item = new TreeListNode();
                item.Content = rsfami.Rows[i]["descripcion"].ToString();
                item.Tag = rsfami.Rows[i]["codigo"].ToString();

                // Articles are matched to their family by description, not by code; doubling
                // single quotes keeps a description such as O'Neil a valid DataTable.Select
                // literal.
                DataRow[] art = tablaart.Select("FAMILIA='" + rsfami.Rows[i]["descripcion"].ToString().Replace("'", "''") + "'");

                for (int j = 0; j <= art.Length - 1; j++)
                {
                    TreeListNode itemArt = new TreeListNode();
                    itemArt.Tag = art[j]["CODIGO"].ToString();
                    itemArt.Content = art[j]["DESCRIPCION"].ToString();
                    DataRow [] ListaOp;
                    // Options are matched by article code as a numeric filter, so an article with
                    // no active options gets no child nodes and later becomes a single list item.
                    ListaOp = tablafaop .Select("CODIGO_ART=" + art[j]["CODIGO"].ToString());
                    for (int k = 0; k <= ListaOp.Length - 1; k++)
                    {
                        TreeListNode itemOp = new TreeListNode();
                        itemOp.Tag = ListaOp[k]["CODIGO"].ToString();
                        itemOp.Content = ListaOp[k]["DESCRIPCION"].ToString();
                        itemArt.Nodes.Add(itemOp);
                    }
                    item.Nodes.Add(itemArt);
                }
                trFamilias.Nodes.Add(item);
               
            }
            trFamilias.ExpandAllNodes();
        }

        private void mostrarMenus()
        {
            int i ;

            trMenus.Nodes.Clear();
            DataTable rsmenu = objbd.LoadTable("SELECT id,nombre  from menu  Order by nombre");

            for (i = 0; i <= rsmenu.Rows.Count - 1; i++)
            {
                TreeListNode item = new TreeListNode();
                item.Content = rsmenu.Rows[i]["nombre"].ToString();
                item.Tag = rsmenu.Rows[i]["id"].ToString();
                trMenus.Nodes.Add(item);
            }
            trMenus.ExpandAllNodes();
        }

       
        /// <summary>
        /// Adds one group panel for a double-clicked family. Articles without options become one
        /// checkable item tagged with the article code, and each option becomes an item "Article -
        /// Option" tagged "article,option", so article 12 with options 3 and 4 yields tags "12,3"
        /// and "12,4". The panel only reaches the grid when the selected node is a family (level
        /// 0); double-clicking an article or option builds it and drops it.
        /// </summary>
        private void trFamilias_NodeDoubleClick(object sender, NodeDoubleClickEventArgs e)
        {
            // Lowest value allowed in the item-count and preparation-order spin editors.
            int min = 1; 
            try
            {
                TreeListNode tfam = trFamilias.GetNodeByContent(trFamilias.SelectedItem);

                // Verifica que el grupo no se repita 
                foreach (object control in gridconfig.Children)
                {

                    if (Grid.GetRow(control as UIElement) == 3)
                    {
                        if (control is StackPanel)
                        {
                            StackPanel stk = control as StackPanel;
                            int column = Grid.GetColumn(stk);
                            if (column >= columna)
                                columna = column;
                            // == on object compares references; the match works because panel Tags
                            // are the same string object stored in the family node, so a family
                            // already present as a group is not added twice.
                            if (stk.Tag == tfam.Tag)
                                return;

                        }
                    }
                }

                // Column 3 is the last one used for groups; with it occupied, no further panel is
                // added.
                if (columna == 3) return;

                StackPanel pspan = new StackPanel();

                pspan.Margin = new Thickness(5, 5, 5, 5);
                pspan.Tag = tfam.Tag;
                // Group name typed by the user; validar rejects an empty one and btnok_Click saves
                // it as DESCRIP.
                TextBox tgrp = new TextBox();
                tgrp.FontWeight = FontWeights.Bold;
 
                // Header showing the family description, filled in once the panel is placed;
                // validar uses it to name the group in its warning.
                TextBlock tcab = new TextBlock();
                tcab.FontWeight = FontWeights.Bold;
                tcab.Foreground = new SolidColorBrush(Color.FromRgb(19, 78, 92));

                ListBoxEdit lsbp = new ListBoxEdit();
                lsbp.Height = 170;
                // Checked style lets several items be chosen; the checked items become the
                // menu_grupo_det rows on save.
                lsbp.StyleSettings = new CheckedListBoxEditStyleSettings(); // tiene checkbox
                for (int i = 0; i <= tfam.Nodes.Count - 1; i++)
                {
                    if (!tfam.Nodes[i].HasChildren) // no tiene opciones
                    {
                        string descrip= (string)tfam.Nodes[i].Content;
                        ListBoxEditItem lbi = new ListBoxEditItem();
                        lbi.Content  = descrip;
                        lbi.Tag = tfam.Nodes[i].Tag;
                        lsbp.Items.Add(lbi);
                    }
                    else {
                        TreeListNode  nodart  =tfam.Nodes[i];
                        
                        for (int j = 0; j <= nodart.Nodes.Count - 1; j++)
                        {
                            // Each option item repeats the article description so the flat list
                            // still shows which article the option belongs to.
                            string descrip = (string)tfam.Nodes[i].Content;
                            string val = tfam.Nodes[i].Tag.ToString();
                            descrip = descrip + " - " + (string)nodart.Nodes[j].Content;
                            ListBoxEditItem lbi = new ListBoxEditItem();
                            lbi.Content = descrip;
                            val = val + "," + nodart.Nodes[j].Tag.ToString();
                            lbi.Tag = val;
                            lsbp.Items.Add(lbi);
                        }
                    }
                
                }

                var grupo = new WrapPanel();
                grupo.Margin = new Thickness(0, 2, 0, 2);

                TextBlock lblnro = new TextBlock();
                lblnro.Text = "Nº";
                lblnro.FontWeight = FontWeights.Bold;
                lblnro.VerticalAlignment = VerticalAlignment.Center;
                lblnro.Foreground = new SolidColorBrush(Color.FromRgb(62, 84, 89));

                // Number of items of the group, saved as NRO_ITEMS; starts at 1 and cannot go
                // below min.
                SpinEdit snro = new SpinEdit();
                snro.Margin = new Thickness(3, 0, 0, 0);
                snro.Text = "1";
                snro.Value = 1;
                snro.MinValue = min;
                snro.Width = 32;
                snro.ShowEditorButtons = false;
                snro.HorizontalAlignment = HorizontalAlignment.Left;

                TextBlock lblprep = new TextBlock();
                lblprep.Text = "Ord";
                lblprep.ToolTip = "Orden de preparación";
                lblprep.FontWeight = FontWeights.Bold;
                lblprep.VerticalAlignment = VerticalAlignment.Center;
                lblprep.Foreground = new SolidColorBrush(Color.FromRgb(62, 84, 89));

                // Preparation order of the group, saved as ORDEN_PREP, with the same start and
                // lower bound.
                SpinEdit sprep = new SpinEdit();
                sprep.Margin = new Thickness(3, 0, 0, 0);
                sprep.Text = "1";
                sprep.Value = 1;
                sprep.MinValue = min;
                sprep.Width = 32;
                sprep.ShowEditorButtons = false;
                sprep.HorizontalAlignment = HorizontalAlignment.Left;

                Button btnelim = new Button();
                btnelim.Margin = new Thickness(5, 0, 0, 0);
                btnelim.Cursor = Cursors.Hand;
                btnelim.Width = 30;
                btnelim.Height = 28;
                btnelim.HorizontalAlignment = HorizontalAlignment.Right;
                // Same Tag object as the panel, which is how Btnelim_Click finds the panel to
                // remove.
                btnelim.Tag = tfam.Tag;
                btnelim .Click  += new RoutedEventHandler(Btnelim_Click);
                btnelim.Style = Application.Current.TryFindResource("CfgBotonIcono") as Style;
                var icon = new Path();
                icon.Data = Geometry.Parse("M3.5,6 L20.5,6 M9,6 L9,3.8 L15,3.8 L15,6 M5.5,6 L6.6,20.5 L17.4,20.5 L18.5,6 M10,10 L10,17 M14,10 L14,17");
                icon.Stroke = new SolidColorBrush(Color.FromRgb(178, 58, 46));
                icon.StrokeThickness = 1.6;
                icon.Stretch = Stretch.Uniform;
                icon.Width = 16;
                icon.Height = 16;
                icon.StrokeLineJoin = PenLineJoin.Round;
                icon.StrokeStartLineCap = PenLineCap.Round;
                btnelim.Content = icon;

                // The WrapPanel order is fixed: index 1 is the item count and index 3 the
                // preparation order, the positions btnok_Click reads.
                grupo.Children.Add(lblnro);
                grupo.Children.Add(snro);
                grupo.Children.Add(lblprep);
                grupo.Children.Add(sprep);
                grupo.Children.Add(btnelim);


                // Panel children must stay in this order: 0 group name, 1 header, 2 checked list,
                // 3 WrapPanel; validar and btnok_Click cast them by index and would throw if it
                // changed.
                pspan.Children.Add(tgrp);
                pspan.Children.Add(tcab);
                pspan.Children.Add(lsbp);
                pspan.Children.Add(grupo);

                if (tfam.Level == 0)
                {
                    gridconfig.Children.Add(pspan);
                    // For example, with panels in columns 0 and 1 the scan leaves columna at 1, so
                    // this panel goes to column 2 and columna becomes 2.
                    columna++;
                    Grid.SetColumn(pspan, columna);
                    Grid.SetRow(pspan, 3);
                    pspan.Visibility = Visibility.Visible;
                    pspan.Tag = tfam.Tag;
                    TextBlock stk2 = (TextBlock)pspan.Children[pspan.Children.IndexOf(tcab)];
                    stk2.Text = (string)tfam.Content;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("error" + ex.Message, "Titulo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Removes the first StackPanel of gridconfig whose Tag is the same object as the clicked
        /// button's, then steps columna back by one. With panels in columns 0, 1 and 2, deleting
        /// the middle one leaves columna at 1, and the next double-click rescans, finds column 2
        /// and places the new panel in column 3.
        /// </summary>
        private void Btnelim_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            for (int i = 0; i <= gridconfig.Children.Count - 1; i++)
            {
                if (gridconfig.Children[i] is StackPanel)
                {
                    StackPanel pbut = gridconfig.Children[i] as StackPanel;
                    if (pbut.Tag == button.Tag)
                     {
                        gridconfig.Children.RemoveAt(i);
                        columna--;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the form in order and stops at the first problem, focusing the offending control
        /// where it can and showing a warning: menu name present, name not used by another menu, a
        /// menu family chosen, at least one visible group panel, and for each visible panel a group
        /// name and a selection in its list.
        /// </summary>
        private Boolean validar() {

            Boolean var = true;
            DataTable rs;
            string sql = "";
            int nrogrupo = 0;
            try
            {
                if(txtdescrip.Text =="")
                {
                    txtdescrip.Focus();
                    MessageBox.Show("Ingrese la Descripcion del Menu!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
                switch (op) {
                    case 1:
                        // For a new menu any row with the same name is a clash; when editing, the
                        // menu's own row is excluded through id so it can keep its name.
                        sql = "Select nombre from menu where nombre='" + txtdescrip.Text.Replace("'", "''") + "'";
                        break;
                    case 2:
                        sql = "Select nombre from menu where nombre='" + txtdescrip.Text.Replace("'", "''") + "' and id<>"+id.ToString();
                        break;
                }
                rs = objbd.LoadTable(sql);
                if (rs.Rows.Count != 0) {
                    txtdescrip.Focus();
                    MessageBox.Show("Existe un Menu registrado con la misma Descripcion!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
                 if(cmbfamilia.Text =="")
                {
                    cmbfamilia.Focus();
                    MessageBox.Show("Seleccioen la Familia del Menu!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }


                foreach (object control in gridconfig.Children)
                {
                    if (control is StackPanel && Grid.GetRow((UIElement)control) == 3)
                    {
                        // Only visible panels count; every panel created in this class is made
                        // visible when placed.
                        StackPanel stec = (StackPanel)control;
                        if (stec.Visibility == Visibility.Visible)
                            nrogrupo++;
                    }
                }

                if (nrogrupo == 0) {
                    MessageBox.Show("Debe añadir los grupos de item para el Menu!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;  }

                foreach (object control in gridconfig.Children){
                    if (control is StackPanel && Grid.GetRow((UIElement)control) == 3)   {
                        StackPanel stpc = (StackPanel)control;
                        if (stpc.Visibility != Visibility.Visible)
                            continue;
                        TextBox txtgrupo = (TextBox)stpc.Children[0];
                     
                        if (txtgrupo.Text == "")
                        {
                            txtgrupo.Focus();
                            MessageBox.Show("Ingrese la Descripcion del grupo del Menu!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }

                        foreach (object  cli in stpc.Children)
                        {
                            if (cli is ListBoxEdit) {
                                ListBoxEdit lsbox = (ListBoxEdit)cli;
                                // EditValue is null while no item of the checked list is selected;
                                // any selection passes this check.
                                var listbox = lsbox.EditValue as List<Object>;
                                TextBlock descrip = (TextBlock)stpc.Children[1];
                                if (listbox == null) {
                                    MessageBox.Show("Debe Seleccionar los items en el Grupo :"+descrip.Text, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                    return false;
                                }


                            }
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            return var;
        }
        /// <summary>
        /// Saves the form after validar succeeds. In new mode it inserts the menu, then each
        /// visible panel as a menu_grupo row, then that panel's checked items as menu_grupo_det
        /// rows; in edit mode it updates the menu row, deletes all its groups and details, and
        /// inserts them again from the panels, so the groups get new ids on each save. The menu
        /// list is reloaded at the end.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string sql="";
            if (!validar()) return;
            try
            {
                switch (op)
                {
                    case 1:
                                // Checkbox states become 0 or 1 through Convert.ToInt16; price and
                                // family are written as they are displayed.
                                sql = "insert into menu(NOMBRE,ACTIVO,INC_TODO,PRECIO,FAMILIA) Values('" + txtdescrip.Text.Replace("'", "''") + "'," + Convert.ToInt16(chkactivo.IsChecked) + "," + Convert.ToInt16(chkinctodos.IsChecked) + "," + spnprecio.Text + "," + cmbfamilia.EditValue?.ToString() + ");";
                                objbd.ExeSqlAvisando(sql);
                        // The new menu's id is taken as the largest id in menu, so this assumes
                        // the row just inserted holds that maximum.
                        sql = "  Select max(id) from menu ;";
                        DataTable rs = objbd.LoadTable(sql);
                        int idmenu = Convert.ToInt32(rs.Rows[0][0]);
                        sql = "";

                             foreach (object control in gridconfig.Children)
                            {
                               if (control is StackPanel && Grid.GetRow((UIElement)control) == 3)
                                {
                                    StackPanel stpc = (StackPanel)control;
                                    if (stpc.Visibility != Visibility.Visible)
                                        continue;
                                    TextBox txtgrupo = (TextBox)stpc.Children[0];
                                    // Reads the spin editors by their fixed positions in the
                                    // panel's WrapPanel.
                                    WrapPanel grupopnl = (WrapPanel)stpc.Children[3];
                                    SpinEdit spnro = (SpinEdit)grupopnl.Children[1];
                                    SpinEdit spprep = (SpinEdit)grupopnl.Children[3];
                                    // The panel Tag, the family code, is stored as the group's
                                    // FAMILIA; mostrarMenu later matches it against trFamilias
                                    // tags to rebuild the panel.
                                    sql = " insert into menu_grupo(FAMILIA,DESCRIP,NRO_ITEMS,ORDEN_PREP,ID_MENU ) values(" + stpc.Tag?.ToString() + ",'"+txtgrupo.Text.Replace("'", "''")+"'," + spnro.Text + "," + spprep.Text + "," + idmenu.ToString() + "); ";
                                    objbd.ExeSqlAvisando(sql);


                                    // As with the menu, the group's id is read back as the largest
                                    // id in menu_grupo.
                                    sql = "  Select max(id) from menu_grupo ;";
                                    rs = objbd.LoadTable(sql);
                                    int idgrupo = Convert.ToInt32(rs.Rows[0][0]);
                                    sql = "";

                                    foreach (object cli in stpc.Children)
                                    {
                                        if (cli is ListBoxEdit)
                                        {
                                            ListBoxEdit lsbox = (ListBoxEdit)cli;
                                        for (int i=0; i<=lsbox.SelectedItems.Count-1;i++)
                                        {
                                            ListBoxEditItem k= lsbox.SelectedItems[i] as ListBoxEditItem;
                                            
                                            // A Tag without a comma is a plain article and is
                                            // stored with COD_OP 0; "12,3" is split into article
                                            // 12 and option 3. For group 7, "12" gives values
                                            // (7,12,0,1) and "12,3" gives (7,12,3,1).
                                            string[] valor = k.Tag.ToString().Split(',');
                                            if (valor.Length == 1)
                                                sql = sql + " insert into menu_grupo_det(ID_GRUPO,COD_ART,COD_OP,ACTIVO ) values(" + idgrupo.ToString() + "," + k.Tag?.ToString() + ",0,1); ";
                                            else
                                                sql = sql + " insert into menu_grupo_det(ID_GRUPO,COD_ART,COD_OP,ACTIVO ) values(" + idgrupo.ToString() + "," + valor[0] + "," + valor[1]+ ",1); ";
                                        }
                                        // All detail inserts of one group are concatenated and
                                        // sent in a single ExeSqltran call.
                                        objbd.ExeSqltran(sql);
                                    }
                                }
                             }
                        }

                        mostrarMenus();
                        break;

                    case 2:
                        // Answering No leaves the database untouched.
                        if (MessageBox.Show("Esta Seguro de modificar el Menu?" , "Confirmacion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            return;
                        sql = "update menu set NOMBRE='"+txtdescrip.Text.Replace("'", "''") + "',ACTIVO="+ Convert.ToInt16(chkactivo.IsChecked) + ",INC_TODO=" + Convert.ToInt16(chkinctodos.IsChecked) + ",PRECIO=" + spnprecio.Text+ ",FAMILIA=" + cmbfamilia.EditValue?.ToString()+ " where id=" + id.ToString();
                        objbd.ExeSqlAvisando(sql);

                        // Details go first because they are found through the groups of this menu;
                        // once the groups are deleted the subquery would no longer find them.
                        sql = "delete from MENU_GRUPO_DET where   id_grupo in (select DISTINCT id  from MENU_GRUPO where id_menu =" + id.ToString() +"); ";
                        sql = sql + "delete from menu_grupo where id_menu=" + id.ToString() +"; ";
                        objbd.ExeSqltran(sql);





                        foreach (object control in gridconfig.Children)
                        {
                            if (control is StackPanel && Grid.GetRow((UIElement)control) == 3)
                            {
                                StackPanel stpc = (StackPanel)control;
                                if (stpc.Visibility != Visibility.Visible)
                                    continue;
                                TextBox txtgrupo = (TextBox)stpc.Children[0];
                                WrapPanel grupopnl = (WrapPanel)stpc.Children[3];
                                SpinEdit spnro = (SpinEdit)grupopnl.Children[1];
                                SpinEdit spprep = (SpinEdit)grupopnl.Children[3];
                                // Same insertion as in new mode, except that groups attach to the
                                // edited menu's id instead of a freshly read one.
                                sql = " insert into menu_grupo(FAMILIA,DESCRIP,NRO_ITEMS,ORDEN_PREP,ID_MENU ) values(" + stpc.Tag?.ToString() + ",'" + txtgrupo.Text.Replace("'", "''") + "'," + spnro.Text + "," + spprep.Text + "," + id.ToString() + "); ";
                                objbd.ExeSqlAvisando(sql);
                                sql = "  Select max(id) from menu_grupo ;";
                                rs = objbd.LoadTable(sql);
                                int idgrupo = Convert.ToInt32(rs.Rows[0][0]);
                                sql = "";

                                foreach (object cli in stpc.Children)
                                {
                                    if (cli is ListBoxEdit)
                                    {
                                        ListBoxEdit lsbox = (ListBoxEdit)cli;
                                        for (int i = 0; i <= lsbox.SelectedItems.Count - 1; i++)
                                        {
                                            ListBoxEditItem k = lsbox.SelectedItems[i] as ListBoxEditItem;

                                            string[] valor = k.Tag.ToString().Split(',');
                                            if (valor.Length == 1)
                                                sql = sql + " insert into menu_grupo_det(ID_GRUPO,COD_ART,COD_OP,ACTIVO ) values(" + idgrupo.ToString() + "," + k.Tag?.ToString() + ",0,1); ";
                                            else
                                                sql = sql + " insert into menu_grupo_det(ID_GRUPO,COD_ART,COD_OP,ACTIVO ) values(" + idgrupo.ToString() + "," + valor[0] + "," + valor[1] + ",1); ";
                                        }
                                        objbd.ExeSqltran(sql);
                                    }
                                }
                            }
                        }
                        mostrarMenus();
                        break;
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Reloads the selected menu into the form, switching to edit mode; with nothing selected
        /// it only warns.
        /// </summary>
        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (trMenus.SelectedItems.Count==0)
            {
                MessageBox.Show("Seleccione un menú de la lista para editar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
           
                mostrarMenu();
            
        }

        /// <summary>
        /// Switches to new mode and resets the header fields and every group panel; the selected
        /// menu family in cmbfamilia is left as it was.
        /// </summary>
        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            op = 1;
            lblestado.Text = " Nuevo ";
            txtdescrip.Text = "";
            chkactivo.IsChecked = true ;
            chkinctodos.IsChecked = false;
            spnprecio.Value = 0;
            columna = -1;
            Boolean control=true;
            
            // Removing a child while foreach walks gridconfig.Children would invalidate the
            // enumeration, so each pass removes one row-3 panel, breaks out and starts again until
            // a pass finds none.
            while (control)
            {
                control = false;
                foreach (object objeto in gridconfig.Children)
                {
                    if (objeto is StackPanel && Grid.GetRow((UIElement)objeto) == 3)
                    {
                        StackPanel pspan = (StackPanel)objeto;
                        gridconfig.Children.Remove(pspan);
                        control = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the menu selected in trMenus into the form in edit mode. One query returns a row
        /// per saved detail, with menu and group columns repeated, or a single row with null group
        /// columns when the menu has no groups. Header fields come from the first row, then one
        /// panel is rebuilt per distinct group family that matches a top-level node of trFamilias,
        /// with its items checked where a detail row exists.
        /// </summary>
        private void mostrarMenu() {
            int min = 1;
            if (trMenus.SelectedItems.Count == 0)
                return;
            op = 2;
            lblestado.Text = " Editar ";
            DataRow[] fil;
            DataRow[] fil2;

            TreeListNode selectedNode = trMenus.GetNodeByContent(trMenus.SelectedItem);

            string sql = "";
            columna = -1;
            Boolean control = true ;

            DataTable rs;
            while (control)
            {
                control = false;
                // Same restart-after-each-removal loop as in btnuevo_Click, clearing the previous
                // menu's panels before new ones are added.
                foreach (object objeto in gridconfig.Children)
                {
                    if (objeto is StackPanel && Grid.GetRow((UIElement)objeto) == 3)
                    {
                        StackPanel pspan = (StackPanel)objeto;
                        gridconfig.Children.Remove(pspan);
                        control = true;
                        break;
                    }
                }
            }


            // FAMGRU and FAME give the group's and the menu's FAMILIA columns separate names,
            // since the m.* and mg.* columns both include a FAMILIA.
            sql = "select m.*,mg.*, md.*, mg.FAMILIA FAMGRU, m.FAMILIA FAME from menu m " +
                              " left join  menu_grupo mg on mg.id_menu=m.id " +
            " left join menu_grupo_det md on md.id_grupo=mg.id " +
            " where m.id=" + selectedNode.Tag?.ToString()
            + " ORDER BY mg.id  " ;
            id = Convert.ToInt32(selectedNode.Tag);
           
            rs = objbd.LoadTable(sql);

            txtdescrip.Text = rs.Rows[0]["NOMBRE"].ToString();
            chkactivo.IsChecked = Convert.ToBoolean(rs.Rows[0]["ACTIVO"]);
            chkinctodos.IsChecked= Convert.ToBoolean(rs.Rows[0]["INC_TODO"]);
            // A menu without a family leaves the combo with no selection instead of failing on
            // DBNull.
            if(!Convert.IsDBNull(rs.Rows[0]["FAME"]))
                cmbfamilia.EditValue = Convert.ToInt32(rs.Rows[0]["FAME"]); // combobox  id
            else
                cmbfamilia.SelectedIndex=-1; // combobox  nothing
            spnprecio.Value = Convert.ToDecimal (rs.Rows[0]["PRECIO"]);

            // One entry per group family; a menu without groups yields a single DBNull, whose text
            // "" matches no family tag, so no panel is built. A stored group whose family is not
            // among the GEN families in trFamilias also gets no panel.
            List<Object> valores = rs.AsEnumerable().Select(r => r["FAMGRU"]).Distinct().ToList();
            for (int i = 0; i <= valores.Count - 1; i++)
            {
                
                for (int j = 0; j <= trFamilias.Nodes.Count - 1; j++)
                {
                    if (valores[i].ToString ()== trFamilias.Nodes[j].Tag.ToString())
                    {
                        StackPanel pspan = new StackPanel();

                        pspan.Margin = new Thickness(5, 5, 5, 5);
                        pspan.Tag = trFamilias.Nodes[j].Tag;

                        // All rows of this group share the group's name, item count and
                        // preparation order, so the first row is enough for them.
                        fil=rs.Select("FAMGRU="+valores[i].ToString() );
                        TextBox tgrp = new TextBox();
                        tgrp.FontWeight = FontWeights.Bold;
                        tgrp.FontSize = 14;
                        tgrp.Text = fil[0]["DESCRIP"].ToString();

                        TextBlock tcab = new TextBlock();
                        tcab.FontWeight = FontWeights.Bold;
                        tcab.Foreground = new SolidColorBrush(Color.FromRgb(19, 78, 92));
                        tcab.Text = trFamilias.Nodes[j].Content.ToString();

                        ListBoxEdit lsbp = new ListBoxEdit();
                        lsbp.Height = 170;
                        lsbp.StyleSettings = new CheckedListBoxEditStyleSettings(); // tiene checkbox
                        

                        // Rebuilds the same item list as trFamilias_NodeDoubleClick, with the same
                        // Tag format, so a panel loaded here saves the same way as a newly added
                        // one.
                        for (int l = 0; l <= trFamilias.Nodes[j].Nodes.Count - 1; l++)
                        {
                          
                            TreeListNode tart = trFamilias.Nodes[j].Nodes[l];

                            if (!tart.HasChildren) // no tiene opciones
                            {
                                string descrip = (string)tart.Content;
                                ListBoxEditItem lbi = new ListBoxEditItem();
                                lbi.Content = descrip;
                                lbi.Tag = tart.Tag;
                                lsbp.Items.Add(lbi);

                                // A plain article is checked when any detail row of the menu has
                                // its code.
                                fil2 = rs.Select("COD_ART=" + lbi.Tag.ToString());
                                if (fil2.Length != 0)
                                {
                                    lsbp.SelectedItems.Add(lbi);
                                }
                            }
                            else
                            {

                                for (int k = 0; k <= tart.Nodes.Count - 1; k++)
                                {
                                    string descrip = (string)tart.Content;
                                    ListBoxEditItem lbi = new ListBoxEditItem();

                                    descrip = descrip + " - " + tart.Nodes[k].Content?.ToString();
                                    lbi.Content = descrip;
                                    lbi.Tag = tart.Tag.ToString() + "," + tart.Nodes[k].Tag.ToString();
                                    lsbp.Items.Add(lbi);

                                    // An option item is checked only when a detail row has both
                                    // the article and the option code; for Tag "12,3" the filter
                                    // is COD_ART=12 and COD_OP=3.
                                    fil2 = rs.Select("COD_ART=" + tart.Tag.ToString() + " and COD_OP=" + tart.Nodes[k].Tag.ToString());
                                    if (fil2.Length != 0)
                                    {
                                        lsbp.SelectedItems.Add(lbi);
                                    }
                                }
                            }

                           
                        }

                        var grupo = new WrapPanel();
                        grupo.Margin = new Thickness(0, 2, 0, 2);

                        TextBlock lblnro = new TextBlock();
                        lblnro.Text = "Nº";
                        lblnro.FontWeight = FontWeights.Bold;
                        lblnro.VerticalAlignment = VerticalAlignment.Center;
                        lblnro.Foreground = new SolidColorBrush(Color.FromRgb(62, 84, 89));

                        SpinEdit snro = new SpinEdit();
                        snro.Margin = new Thickness(3, 0, 0, 0);
                        snro.Value = Convert.ToDecimal(fil[0]["NRO_ITEMS"]);
                        snro.MinValue = min;
                        snro.Width = 32;
                        snro.ShowEditorButtons = false;
                        snro.HorizontalAlignment = HorizontalAlignment.Left;

                        TextBlock lblprep = new TextBlock();
                        lblprep.Text = "Ord";
                        lblprep.ToolTip = "Orden de preparación";
                        lblprep.FontWeight = FontWeights.Bold;
                        lblprep.VerticalAlignment = VerticalAlignment.Center;
                        lblprep.Foreground = new SolidColorBrush(Color.FromRgb(62, 84, 89));

                        SpinEdit sprep = new SpinEdit();
                        sprep.Margin = new Thickness(3, 0, 0, 0);
                        sprep.Value =Convert.ToDecimal(fil[0]["ORDEN_PREP"]);
                        sprep.MinValue = min;
                        sprep.Width = 32;
                        sprep.ShowEditorButtons = false;
                        sprep.HorizontalAlignment = HorizontalAlignment.Left;

                        Button btnelim = new Button();
                        btnelim.Margin = new Thickness(5, 0, 0, 0);
                        btnelim .Cursor = Cursors.Hand;
                        btnelim.Width = 30;
                        btnelim.Height = 28;
                        btnelim.Click += new RoutedEventHandler(Btnelim_Click);
                        btnelim.Style = Application.Current.TryFindResource("CfgBotonIcono") as Style;
                        btnelim.HorizontalAlignment = HorizontalAlignment.Right;
                        // The family node's Tag object, also used as the panel Tag, so
                        // Btnelim_Click and the duplicate check in trFamilias_NodeDoubleClick can
                        // find this panel.
                        btnelim.Tag = trFamilias.Nodes[j].Tag;
                        var icon = new Path();
                        icon.Data = Geometry.Parse("M3.5,6 L20.5,6 M9,6 L9,3.8 L15,3.8 L15,6 M5.5,6 L6.6,20.5 L17.4,20.5 L18.5,6 M10,10 L10,17 M14,10 L14,17");
                        icon.Stroke = new SolidColorBrush(Color.FromRgb(178, 58, 46));
                        icon.StrokeThickness = 1.6;
                        icon.Stretch = Stretch.Uniform;
                        icon.Width = 16;
                        icon.Height = 16;
                        icon.StrokeLineJoin = PenLineJoin.Round;
                        icon.StrokeStartLineCap = PenLineCap.Round;
                        btnelim.Content = icon;

                        grupo.Children.Add(lblnro);
                        grupo.Children.Add(snro);
                        grupo.Children.Add(lblprep);
                        grupo.Children.Add(sprep);
                        grupo.Children.Add(btnelim);

                        pspan.Children.Add(tgrp);
                        pspan.Children.Add(tcab);
                        pspan.Children.Add(lsbp);
                        pspan.Children.Add(grupo);

                        // Panels are placed in the order of the distinct group families, each one
                        // column to the right of the previous.
                        gridconfig.Children.Add(pspan);
                        columna++;
                        Grid.SetColumn(pspan, columna);
                        Grid.SetRow(pspan, 3);
                        pspan.Visibility = Visibility.Visible;

                    }
                }

            }
        }

        /// <summary>
        /// Reloads the form for every new selection in trMenus once loading has finished.
        /// </summary>
        private void trMenus_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            if (swcarga ) return; 
            mostrarMenu();
        }

        private void txtprecio_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            
        }

        /// <summary>
        /// Deletes the selected menu after confirmation. Details are removed through their group's
        /// menu id, then the menu and its groups, all in one ExeSqltran batch. The node is then
        /// removed from the tree and the form reloads whatever menu is still selected; with no
        /// selection mostrarMenu returns at once.
        /// </summary>
        private void btelim_Click(object sender, RoutedEventArgs e)
        {
            
            if (trMenus.SelectedItems.Count == 0) return;
            TreeListNode selectedNode = trMenus.GetNodeByContent(trMenus.SelectedItem);
            id = Convert.ToInt32(selectedNode.Tag);
            if (MessageBox.Show("Esta seguro de eliminar el menu :" + selectedNode.Content?.ToString(), "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;
            string sql = " DELETE FROM menu_grupo_det d" +
    "  WHERE EXISTS(" +
    "        SELECT 1 " +
    "        FROM menu_grupo g" +
    "       WHERE d.id_grupo = g.id " +
    "      AND g.id_menu = "+id.ToString()+" );" +
    " delete from menu where id=" + id.ToString() +
    "; " +
    " delete from menu_grupo where id_menu=" + id.ToString() +" ;";
            objbd.ExeSqltran(sql);

            trMenus.DeleteNode(selectedNode, true);
            mostrarMenu();
        }
        // clase itemlistbox
        public class itemlistBox
        {
            public string Content { get; set; }
            public object Tag { get; set; }
           
        }
    }
}
