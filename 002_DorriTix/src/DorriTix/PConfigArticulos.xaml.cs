/*
 * Maintains the article catalogue on a WPF page: a grid lists articles, and selecting one fills a
 * form with its fields, its image from the imgprod folder, its sub-options and its ticked extras.
 * The page runs in one of three modes held in op: 1 for new, 2 for edit and 3 for view. Each
 * button switches the form's editability and sets the mode. On save, btnok_Click validates the
 * form, writes ARTICULOS and ARTICULOS_EXTRA through cnnfb, stores the image as i{code}.png, and
 * then returns to view mode and reloads the grid. The shared id field holds the selected article's
 * code and is 0 until a row is chosen.
 */
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.LookUp;
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PConfigArticulos.xaml
    /// </summary>
    public partial class PConfigArticulos : Page
    {
        /// <summary>
        /// Connection helper shared by every query and command on the page; it is created once in
        /// the constructor.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// op is the form mode (1 new, 2 edit, 3 view) and steers validation, saving and several
        /// guards. id is the code of the article loaded into the form; 0 means none is loaded, and
        /// several handlers then do nothing.
        /// </summary>
        int op, id;
        /// <summary>
        /// Image file name relative to the imgprod folder; on save it is always rebuilt as
        /// i{code}.png.
        /// </summary>
        string nomimagen;
        /// <summary>
        /// Set while a selection is being loaded into the form, so that lstextras_EditValueChanged
        /// ignores the list changes made by code.
        /// </summary>
        bool swcarga;

        /// <summary>
        /// Starts with no article loaded; op keeps its default of 0 until Page_Loaded puts the page
        /// into view mode.
        /// </summary>
        public PConfigArticulos()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
            nomimagen = string.Empty;
        }  

        /// <summary>
        /// Doubles each single quote so that free text can sit inside a quoted SQL literal, and
        /// turns null into an empty string; for example, CAFE D'ORO becomes CAFE D''ORO.
        /// </summary>
        private string sqlTexto(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Loads the focused article into the form by reading its ARTICULOS row, then its
        /// sub-options, then the extras offered for its family with the ones it already uses
        /// ticked.
        /// </summary>
        private void gridArticulos_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            string Activo = string.Empty;
            string subF = "";
            // Nothing is done without a focused row, or in new mode, so a click in the grid cannot
            // overwrite a form that is being filled for a new article.
            if (gridArticulos.View.FocusedRowHandle < 0)
                return;
            if (op == 1)
                return;

            // Both combos are cleared first, so an article with an empty SUBFAMILIA does not keep
            // the subfamily of the article shown before it.
            cmbsubfamilia.SelectedIndex = -1;
            cmbfamilia.SelectedIndex = -1;

            // Raised before any list change so that ticking extras below is not taken as a user
            // edit; it is cleared again at the end.
            swcarga = true;
            id = Convert.ToInt32(gridArticulos.GetFocusedRowCellValue("CODIGO"));           
            // The lines below read Rows[0] and assume the selected code still has a row.
            DataTable dtarticulo = cnnfb.LoadTable("select * from ARTICULOS where CODIGO=" + id.ToString());
           
            txtcodigo.Text = dtarticulo.Rows[0]["CODIGO"].ToString();
            txtcodbarras.Text = dtarticulo.Rows[0]["CODIGOBARRAS_EAN13"].ToString();
            txtdescrip.Text = dtarticulo.Rows[0]["DESCRIPCION"].ToString();
            cmbfamilia.EditValue = Convert.ToInt32(dtarticulo.Rows[0]["FAMILIA"]);
            cmbunidad.Text = dtarticulo.Rows[0]["UNIDADDEMEDIDA"].ToString();
            cmbEnviar.Text = dtarticulo.Rows[0]["ENVIAR_PREP"].ToString();
            subF = dtarticulo.Rows[0]["SUBFAMILIA"].ToString();
            // A blank SUBFAMILIA leaves the subfamily combo at -1 (none), because Convert.ToInt32
            // of an empty string would throw.
            if (subF!="")
                cmbsubfamilia.EditValue = Convert.ToInt32(dtarticulo.Rows[0]["SUBFAMILIA"]);
            spnIVA.Text = dtarticulo.Rows[0]["TIPOIVA"].ToString();
            spnPrecio.Text = dtarticulo.Rows[0]["PRECIO"].ToString();
            spnposi.Value = Convert.ToDecimal(dtarticulo.Rows[0]["POSICION"]);
            txtdetalle.Text = dtarticulo.Rows[0]["DETALLE"].ToString();
            nomimagen = dtarticulo.Rows[0]["IMAGEN"].ToString();
            imgprod.Source = null;
            // Image files are looked up by the stored name inside imgprod under the application
            // path; if the file is missing, the image stays empty.
            string filename = ParametersClass.pathapp + @"\imgprod\" + nomimagen;

            if (File.Exists(filename))
            {
                BitmapImage bi3 = new BitmapImage();           

                bi3.BeginInit();
                bi3.UriSource = new Uri(filename);
                // OnLoad reads the whole file at EndInit and releases it, so the save path can
                // later delete and rewrite the same file while it is still on display.
                bi3.CacheOption = BitmapCacheOption.OnLoad;
                bi3.EndInit();
                imgprod.Source = bi3;
            }
           
            Activo = dtarticulo.Rows[0]["ACTIVO"].ToString();
            // ACTIVO is stored as a number; only the value 1 counts as active.
            if (Activo == "1")
                chkactivo.IsChecked = true;
            else
                chkactivo.IsChecked = false;

            gridSubOpciones.ItemsSource = null;
            gridSubOpciones.ItemsSource = cnnfb.LoadTable("Select o.*, IIF(o.ACTIVA=1,'SI','NO') PACTIVO " +
                                    "  from ARTICULO_OPCION o where CODIGO_ART=" + id.ToString());
            // Extras are limited to enabled instructiones rows whose applyto_category equals the
            // family just put into cmbfamilia.
            DataTable dtextras = cnnfb.LoadTable("Select codigo,menu_name ,enable from instructiones where enable=1 and applyto_category="
                                                        + cmbfamilia.EditValue?.ToString());
            // dtarticulo is reused here to hold this article's ARTICULOS_EXTRA rows, which mark
            // which extras are ticked.
            dtarticulo = cnnfb.LoadTable("select * from articulos_extra where cod_art=" + id.ToString());
            lstextras.Items.Clear();
            for (int i = 0; i <= dtextras.Rows.Count - 1; i++) {

                string nom = dtextras.Rows[i]["MENU_NAME"].ToString();
                var item = new ListBoxEditItem();
                item.Content = nom;
                item.Tag = dtextras.Rows[i]["CODIGO"].ToString();
                lstextras.Items.Add(item);

                // An extra is ticked when one of the article's ARTICULOS_EXTRA rows has that
                // COD_EXTRA; for example, an item tagged 4 is selected if a row with COD_EXTRA=4
                // exists.
                DataRow[] filteredRows = dtarticulo.Select("COD_EXTRA="+ item.Tag.ToString());
                
                if (filteredRows.Length != 0)
                {
                    lstextras.SelectedItems.Add(item);
                    
                }

                


            }
            swcarga = false;
        }

        /// <summary>
        /// Reloads the sub-option grid for the current article after a dialog or a delete changes
        /// it; it does nothing when no article is loaded.
        /// </summary>
        private void mostrarsubOpciones()
        {
            if (id == 0)
                return;
            gridSubOpciones.ItemsSource = null;
            gridSubOpciones.ItemsSource = cnnfb.LoadTable("Select o.*, IIF(o.ACTIVA=1,'SI','NO') PACTIVO " +
                                    "  from ARTICULO_OPCION o where CODIGO_ART=" + id.ToString());
        }        

        /// <summary>
        /// Fills the article grid with each article, a SI/NO text for ACTIVO and its family name.
        /// The inner join lists only articles whose family exists, ordered by family and then by
        /// description.
        /// </summary>
        private void mostrarArticulos()
        {
            DataTable dtarticulo = cnnfb.LoadTable("Select a.*, IIf(a.ACTIVO=1,'SI','NO') PACTIVO, f.Descripcion FamiliaA " +
                                    " from ARTICULOS a " +
                                    " inner join  familiasdearticulos f on f.codigo= a.familia Order by f.Descripcion, a.descripcion ");
            gridArticulos.ItemsSource = dtarticulo.DefaultView;

        }

        /// <summary>
        /// Checks the form in a fixed order and stops at the first failure: a description must be
        /// given, no other article may share it, and a family, a unit and a non-zero price are
        /// required. The failing field gets focus and a warning is shown.
        /// </summary>
        private bool validarCampos()
        {
            DataTable dt;
            string sqlcmd = string.Empty;
            if (txtdescrip.Text == "")
            {
                txtdescrip.Focus();
                MessageBox.Show("Ingrese la descripcion !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // In new mode any article with the same description is a clash; in edit mode the
            // article's own row is excluded, so saving article 7 unchanged as "CAFE" does not
            // count as a duplicate.
            switch (op)
            {
                case 1:
                    sqlcmd = "Select * from ARTICULOS WHERE DESCRIPCION='" + sqlTexto(txtdescrip.Text) + "'";
                    break;
                case 2:
                    sqlcmd = "Select * from ARTICULOS WHERE DESCRIPCION='" + sqlTexto(txtdescrip.Text) + "' " +
                            "and CODIGO<>" + id.ToString();
                    break;
            }

            dt = cnnfb.LoadTable(sqlcmd);
            // When LoadTable returns null, the duplicate check is skipped and validation goes on.
            if (dt != null)
            {
                if (dt.Rows.Count != 0)
                {
                    txtdescrip.Focus();
                    MessageBox.Show("Existe un Articulo con la misma Descripcion!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            if (cmbfamilia.Text == "")
            {
                cmbfamilia.Focus();
                MessageBox.Show("Seleccione la Familia!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (cmbunidad.Text == "")
            {
                cmbunidad.Focus();
                MessageBox.Show("Seleccione la Unidad!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (spnPrecio.Value == 0)
            {
                spnPrecio.Focus();
                MessageBox.Show("Ingrese el Precio!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }        

        /// <summary>
        /// Saves the form according to op. In new mode it inserts the article, reads its generated
        /// code, names the image after that code and inserts the extras. In edit mode it updates
        /// the row, rewrites the image and replaces the extras.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string sqlcmd = string.Empty;
            DataTable dt;
            int activo = 0;
            int idart = 0;
            if (chkactivo.IsChecked.Value)
                activo = 1;

            // The image folder is created before anything else, so that the image writes below
            // find it.
            if (!Directory.Exists(ParametersClass.pathapp + @"\imgprod"))
                Directory.CreateDirectory(ParametersClass.pathapp + @"\imgprod");

            // Nothing is written unless validarCampos passes. The confirmation prompts come later,
            // after each statement is built.
            if (!validarCampos())
                return;

            try
            {
                switch (op)
                {
                    case 1:
                        // Price and position are inserted unquoted from the spin editors' text;
                        // ENOFERTA always starts as 0 and FECHAALTA uses the application's date
                        // format.
                        sqlcmd = "Insert into  ARTICULOS( " +
                            "DESCRIPCION," +
                            "FAMILIA," +
                            "SUBFAMILIA," +
                            "TIPOIVA," +
                            "PRECIO," +
                            "UNIDADDEMEDIDA," +
                            "CODIGOBARRAS_EAN13," +
                            " ACTIVO," +
                            "POSICION," +
                            "DETALLE," +
                            "FECHAALTA," +
                            "ENVIAR_PREP," +
                            "ENOFERTA)" +
                            " values('" + sqlTexto(txtdescrip.Text) + "'," +
                            "'" + cmbfamilia.EditValue?.ToString() + "'," +
                            "'" + cmbsubfamilia.EditValue?.ToString() + "'," +
                            "'" + sqlTexto(spnIVA.Text) + "'," +
                            spnPrecio.Text + "," +
                            "'" + sqlTexto(cmbunidad.Text) + "'," +
                            "'" + sqlTexto(txtcodbarras.Text) + "'," +
                            activo.ToString() + "," +
                            spnposi.Text + "," +
                            "'" + sqlTexto(txtdetalle.Text) + "'," +
                            "'" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," +
                            "'" + sqlTexto(cmbEnviar.Text) + "'," +
                            "0);\r";
                        // Answering No leaves the switch without writing; the page still returns
                        // to view mode and reloads the grid afterwards.
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            break;
                        cnnfb.ExeSqlAvisando(sqlcmd);

                        //obtener codigo
                        dt = cnnfb.LoadTable("Select GEN_ID(ARTICULOS_CODIGO_GEN,0) FROM RDB$DATABASE");
                        // GEN_ID with a step of 0 reads the generator's current value without
                        // advancing it; this is taken as the code of the row just inserted.
                        idart = Convert.ToInt32(dt.Rows[0][0]);
                        // The image name is derived from the code, for example i42.png for code
                        // 42, and stored in IMAGEN.
                        sqlcmd = "Update ARTICULOS SET IMAGEN='i" + idart.ToString() + ".png'   where codigo =" + idart.ToString();
                        cnnfb.ExeSqlAvisando(sqlcmd);

                        //guardar archivo imagen
                        nomimagen = "i" + idart.ToString() + ".png";
                        // The displayed bitmap is encoded as PNG whatever format it was loaded
                        // from, so the file always matches the .png name.
                        if (imgprod.Source != null)
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imgprod.Source));
                            using (var fileStream = new System.IO.FileStream(ParametersClass.pathapp + @"\imgprod\" + nomimagen, System.IO.FileMode.Create))
                            {
                                encoder.Save(fileStream);
                            }
                        }
                        //Guardar Extras  
                        sqlcmd = "";
                        foreach (ListBoxEditItem item in lstextras.SelectedItems)
                        {
                            // One INSERT per ticked extra is joined with semicolons into a single
                            // batch passed to ExeSqltran; Tag holds the extra's CODIGO set when
                            // the list was filled.
                            sqlcmd += "INSERT INTO  ARTICULOS_EXTRA(COD_EXTRA,COD_ART) VALUES(" + item.Tag?.ToString() + "," + idart.ToString() + "); ";
                        }
                        cnnfb.ExeSqltran(sqlcmd);

                        break;
                    case 2:

                            // In edit mode the name is forced to i{id}.png, replacing any name
                            // chosen in btncargar_Click, so IMAGEN and the file stay in step.
                            nomimagen = "i"+ id.ToString()+".png";

                        sqlcmd = "update  ARTICULOS set   " +
                            "DESCRIPCION='" + sqlTexto(txtdescrip.Text) + "'," +
                            "FAMILIA='" + cmbfamilia.EditValue?.ToString() + "'," +
                            "SUBFAMILIA='" + cmbsubfamilia.EditValue?.ToString() + "'," +
                            "TIPOIVA='" + sqlTexto(spnIVA.Text) + "'," +
                            "PRECIO=" + spnPrecio.Text + "," +
                            "UNIDADDEMEDIDA='" + sqlTexto(cmbunidad.Text) + "'," +
                            "CODIGOBARRAS_EAN13='" + sqlTexto(txtcodbarras.Text) + "'," +
                            "ACTIVO=" + activo.ToString() + "," +
                            "POSICION=" + spnposi.Text + "," +
                            "DETALLE='" + sqlTexto(txtdetalle.Text) + "'," +
                            "FECHAMODIF='" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," +
                            "ENOFERTA=0,IMAGEN='" + nomimagen + "'," +
                            "ENVIAR_PREP='" + sqlTexto(cmbEnviar.Text) + "'" +
                            " where CODIGO=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            break;
                        cnnfb.ExeSqlAvisando(sqlcmd);
                        //existe archivo
                        if (File.Exists(ParametersClass.pathapp + @"\imgprod\" + nomimagen))
                            File.Delete(ParametersClass.pathapp + @"\imgprod\" + nomimagen);

                        //guardar archivo imagen
                        if (imgprod.Source != null)
                        {
                            var encoder2 = new PngBitmapEncoder();
                            encoder2.Frames.Add(BitmapFrame.Create((BitmapSource)imgprod.Source));
                            using (var fileStream = new System.IO.FileStream(ParametersClass.pathapp + @"\imgprod\" + nomimagen, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                encoder2.Save(fileStream);
                            }
                        }

                        //Guardar Extras  
                        sqlcmd = " delete from  ARTICULOS_EXTRA where COD_ART=" + id.ToString() + "; ";
                        foreach (ListBoxEditItem item in lstextras.SelectedItems)
                        {
                            sqlcmd += "INSERT INTO  ARTICULOS_EXTRA(COD_EXTRA,COD_ART) VALUES(" + item.Tag?.ToString() + "," + id.ToString() + "); ";
                        }
                        cnnfb.ExeSqltran(sqlcmd);

                        break;
                }

            }
            catch (Exception wx)
            {
                // Any failure during saving is only reported. The code below still runs, so the
                // page always ends in view mode with a refreshed grid.
                MessageBox.Show("Error :" + wx.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            btnCancel_Click(sender, e);
            mostrarArticulos();
        }

        /// <summary>
        /// Enters edit mode for the loaded article by unlocking every field except the code, and
        /// enables save and image loading; it does nothing when no article is loaded.
        /// </summary>
        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0)
                return;

            lblestado.Text = "EDITAR";
            txtcodigo.IsReadOnly = true;
            txtcodbarras.IsReadOnly = false;
            txtdescrip.IsReadOnly = false;
            cmbfamilia.IsEnabled = true;
            cmbsubfamilia.IsEnabled = true;
            spnIVA.IsEnabled = true;
            cmbunidad.IsEnabled = true;
            cmbEnviar.IsEnabled = true;
            spnPrecio.IsEnabled = true;
            spnposi.IsEnabled = true;
            txtdetalle.IsReadOnly = false;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            btncargar.IsEnabled = true;
            op = 2;
        }

        /// <summary>
        /// Enters new mode with blank fields and defaults: code shown as AUTO, unit UN, send NO,
        /// active ticked and zero IVA and price. The image, sub-options and ticked extras are
        /// cleared.
        /// </summary>
        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "NUEVO";
            txtcodigo.IsReadOnly = true;
            txtcodbarras.IsReadOnly = false;
            txtdescrip.IsReadOnly = false;
            cmbfamilia.IsEnabled = true;
            cmbsubfamilia.IsEnabled = true;
            spnIVA.IsEnabled = true;
            cmbunidad.IsEnabled = true;
            cmbEnviar.IsEnabled = true;
            spnPrecio.IsEnabled = true;
            spnposi.IsEnabled = true;
            txtdetalle.IsReadOnly = false;
            chkactivo.IsEnabled = true;

            txtcodigo.Text = "AUTO";
            txtdescrip.Text = "";
            txtcodbarras.Text = "";
            cmbfamilia.SelectedIndex = -1;
            cmbsubfamilia.SelectedIndex = -1;
            spnIVA.Value = 0;
            cmbunidad.Text = "UN";
            cmbEnviar.Text = "NO";
            spnPrecio.Value = 0;
            txtdetalle.Text = "";
            chkactivo.IsChecked = true;
            btnok.IsEnabled = true;
            btncargar.IsEnabled = true;
            op = 1;
            gridSubOpciones.ItemsSource = null;
            imgprod.Source = null;
            nomimagen = string.Empty;
            lstextras.SelectedItems.Clear();
     
        }

        /// <summary>
        /// Returns to view mode by locking every field and the save and image buttons. The field
        /// values stay as they are.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "VER";
            txtcodigo.IsReadOnly = true;
            txtcodbarras.IsReadOnly = true;
            txtdescrip.IsReadOnly = true;
            cmbfamilia.IsEnabled = false;
            cmbsubfamilia.IsEnabled = false;
            spnIVA.IsEnabled = false;
            cmbunidad.IsEnabled = false;
            cmbEnviar.IsEnabled = false;
            spnPrecio.IsEnabled = false;
            spnposi.IsEnabled = false;
            txtdetalle.IsReadOnly = true;
            chkactivo.IsEnabled = false;
            btnok.IsEnabled = false;
            btncargar.IsEnabled = false;
            op = 3;
        }

        #region Eventos Referentes a Articulos 

        /// <summary>
        /// Loads the family and subfamily lookups before listing the articles, then starts the page
        /// in view mode.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            cmbfamilia.ItemsSource = cnnfb.LoadTable("select CODIGO,DESCRIPCION FROM " +
                            "FAMILIASDEARTICULOS  ORDER BY DESCRIPCION");

            cmbsubfamilia.ItemsSource = cnnfb.LoadTable("select CODIGO,DESCRIPCION FROM " +
                            "SUBFAMILIAS  ORDER BY DESCRIPCION");

            mostrarArticulos();
            btnCancel_Click(sender, e);
        }

        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user choose a PNG or JPEG file and shows it in the form. Nothing is written to
        /// disk until the article is saved.
        /// </summary>
        private void btncargar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Multiselect = false;
            openFileDialog1.Filter = "Png (*.png)|*.png|Jpg (*.jpg)|*.jpg|Jpeg (*.jpeg)|*.jpeg";
            openFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (openFileDialog1.ShowDialog() == true)
            {

                string filename = openFileDialog1.FileName;
                nomimagen = Path.GetFileName(openFileDialog1.FileName);

                BitmapImage bi2 = new BitmapImage();
                bi2.BeginInit();
                bi2.UriSource = new Uri(filename);
                // OnLoad reads the chosen file fully at EndInit, so the source file is not kept
                // open.
                bi2.CacheOption = BitmapCacheOption.OnLoad;
                bi2.EndInit();

                imgprod.Source = bi2;
            }
        }

        /// <summary>
        /// Opens the Wsubopcion dialog in mode 1 for the loaded article and refreshes the
        /// sub-options when it reports a save. It is blocked in new mode because the article has no
        /// code yet.
        /// </summary>
        private void btnaddsub_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0)
                return;
            if (op == 1)
                return;

            Wsubopcion wn = new Wsubopcion();
            wn.op = 1;
            wn.codart = id;
            // The dialog label is built from id and the focused grid row's DESCRIPCION, which
            // assumes that row is the loaded article.
            wn.lbldescrip.Text = id.ToString() + " - " + gridArticulos.GetFocusedRowCellValue("DESCRIPCION").ToString();
            wn.ShowDialog();
            if (wn.swgrab)
                mostrarsubOpciones();
        }

        /// <summary>
        /// Opens the Wsubopcion dialog in mode 2 for the focused sub-option's CODIGO and refreshes
        /// the grid if it reports a save. It needs a loaded article and a focused row.
        /// </summary>
        private void btneditsub_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0)
                return;
            if (gridSubOpciones.VisibleRowCount == 0)
                return;
            if (gridSubOpciones.View.FocusedRowHandle < 0)
                return;

            int idsubopt = Convert.ToInt32(gridSubOpciones.GetFocusedRowCellValue("CODIGO"));
            Wsubopcion wn = new Wsubopcion();
            wn.op = 2;
            wn.id = idsubopt;
            wn.ShowDialog();
            if (wn.swgrab)
                mostrarsubOpciones();
        }

        private void TableView_MouseDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void gridSubOpciones_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Deletes a sub-option when its CDel cell is clicked in the sub-option grid, unless a sale
        /// line refers to it.
        /// </summary>
        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TableView tableView = sender as TableView;
            TableViewHitInfo info = tableView.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (info.InRowCell)
            {
                var obj = ((GridViewBase)tableView).Grid.GetCellValue(info.RowHandle, info.Column);
                switch (info.Column.FieldName)
                {
                    case "CDel":
                        DataRowView drv = tableView.FocusedRow as DataRowView;
                        //Verificar Referencias
                        DataTable dt = cnnfb.LoadTable("Select d.ITEM_ID " +
                            "from venta_detalle d where (SUBOP_OF||ITEM_ID)='" + sqlTexto(txtcodigo.Text + drv["CODIGO"].ToString()) + "'");
                        if (dt.Rows.Count != 0)
                        {
                            MessageBox.Show("El Articulo :" + txtdescrip.Text + " - " + drv["DESCRIPCION"].ToString() + "\r" +
                                " no puede ser eliminado tiene trasacciones Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        }

                        if (MessageBox.Show("Esta seguro de Eliminar la Subopcion " + drv["DESCRIPCION"].ToString() + "?", "Aviso",
                            MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando("Delete from ARTICULO_OPCION where CODIGO=" + drv["CODIGO"].ToString());
                            mostrarsubOpciones();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes an article when its CDel cell is clicked in the article grid. The article is
        /// kept if any sale line has it as ITEM_ID or if it still has sub-options, so those must be
        /// removed first.
        /// </summary>
        private void TableView_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            TableView tableView = sender as TableView;
            TableViewHitInfo info = tableView.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (info.InRowCell)
            {
                var obj = ((GridViewBase)tableView).Grid.GetCellValue(info.RowHandle, info.Column);
                switch (info.Column.FieldName)
                {
                    case "CDel":                       
                        DataRowView drv = tableView.FocusedRow as DataRowView;
                        //Verificar Referencias
                        DataTable dt = cnnfb.LoadTable("Select d.ITEM_ID " +
                            "from venta_detalle d where ITEM_ID=" + drv["CODIGO"].ToString());
                        if (dt.Rows.Count != 0)
                        {
                            MessageBox.Show("El Articulo :" + txtdescrip.Text + "\r" +
                                " no puede ser eliminado, tiene trasacciones Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        }

                        //Verificar Referencias suboopciones
                        dt = cnnfb.LoadTable("Select d.CODIGO,d.CODIGO_ART from ARTICULO_OPCION d where " +
                            "CODIGO_ART=" + drv["CODIGO"].ToString());
                        if (dt.Rows.Count != 0)
                        {
                            MessageBox.Show("El Articulo :" + txtdescrip.Text + "\r" +
                                " no puede ser eliminado, tiene SubOpciones Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        }

                        if (MessageBox.Show("Esta seguro de Eliminar el Articulo " + drv["DESCRIPCION"].ToString() + "?", "Aviso",
                            MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando("Delete from ARTICULOS where CODIGO=" + drv["CODIGO"].ToString());
                            mostrarArticulos();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Ticking or unticking an extra while viewing switches the page into edit mode. Changes
        /// made during loading or in new mode are ignored.
        /// </summary>
        private void lstextras_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            if (swcarga || op == 1)
                return;
            btnedit_Click(sender, e);
        }

        /// <summary>
        /// Fits the dropdown grid's columns to their content each time the family list opens.
        /// </summary>
        private void cmbfamilia_PopupOpened(object sender, RoutedEventArgs e)
        {
            LookUpEdit edit = (LookUpEdit)sender;
            GridControl grid = edit.GetGridControl();
            TableView view = (TableView)grid.View;
            view.BestFitColumns();
        }

        /// <summary>
        /// Does the same column fitting for the subfamily dropdown.
        /// </summary>
        private void cmbsubfamilia_PopupOpened(object sender, RoutedEventArgs e)
        {
            LookUpEdit edit = (LookUpEdit)sender;
            GridControl grid = edit.GetGridControl();
            TableView view = (TableView)grid.View;
            view.BestFitColumns();
        }
    }
}
