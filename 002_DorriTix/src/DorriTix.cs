/*
 * Two WPF pages maintain the customer table CLIENTESC and the article-family table
 * FAMILIASDEARTICULOS using the same pattern. A DevExpress grid lists the rows, and selecting one
 * loads its fields into the editors. The New, Edit, OK and Cancel buttons move each page between
 * three modes kept in op. Reads go through cnnfb.LoadTable and writes through
 * cnnfb.ExeSqlAvisando, with SQL built by concatenation and quoted values passed through Literal.
 * OK runs validarCampos, asks for confirmation, then returns the page to view mode and reloads the
 * grid. Rows are deleted from the grid's CDel column, but only when no sales or articles still
 * reference them.
 */
namespace DorriTix {

    public partial class PConfigClientes : System.Windows.Controls.Page {

        /// <summary>
        /// Data access object created once in the constructor; every query and command of the page
        /// goes through it.
        /// </summary>
        private SQLClassFB cnnfb;

        /// <summary>
        /// Current mode: 1 after New, 2 after Edit, 3 after Cancel (view). Only New and Edit enable
        /// the OK button, so validarCampos and btnok_Click run in mode 1 or 2.
        /// </summary>
        private int op;

        /// <summary>
        /// Key of the last customer selected in the grid, 0 until a row is chosen. Edit does
        /// nothing while it is 0, and the update and the duplicate check in Edit mode both use it.
        /// </summary>
        private int id;

        public PConfigClientes() {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }

        /// <summary>
        /// Doubles every single quote so the text can sit between single quotes in SQL, for example
        /// O'Neil becomes O''Neil. A null value becomes empty text.
        /// </summary>
        private static string Literal(string texto) {
            return (texto ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Reloads every customer ordered by name and rebinds the grid. The computed ACTIVO column
        /// shows SI when BLOQUEADO is 1, the same value a checked box stores on save.
        /// </summary>
        private void mostrarClientes() {
            System.Data.DataTable tabla = cnnfb.LoadTable("Select c.*, IIf(c.BLOQUEADO=1,'SI','NO') ACTIVO  from CLIENTESC c  Order by c.NOMBRE ");
            gridClientes.ItemsSource = tabla.DefaultView;
        }

        /// <summary>
        /// Fills the editors from a fresh database read of the focused row rather than from the
        /// grid's cached values. It returns early while nothing is bound or the focus is on a
        /// non-data row (a negative handle). It also stores the key in id for Edit and the update.
        /// </summary>
        private void gridClientes_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e) {
            string estado = string.Empty;
            if (gridClientes.ItemsSource == null) return;
            if (gridClientes.View.FocusedRowHandle < 0) return;
            id = System.Convert.ToInt32(gridClientes.GetFocusedRowCellValue("CODIGODECLIENTE"));
            System.Data.DataTable tabla = cnnfb.LoadTable("select * from CLIENTESC where CODIGODECLIENTE=" + id.ToString());
            txtnombre.Text = tabla.Rows[0]["NOMBRE"].ToString();
            txtrazonsocial.Text = tabla.Rows[0]["RAZONSOCIAL"].ToString();
            txtdireccion.Text = tabla.Rows[0]["DOMICILIO"].ToString();
            txtemail.Text = tabla.Rows[0]["EMAIL1"].ToString();
            txtfono.Text = tabla.Rows[0]["TELEFONO1"].ToString();
            txtmovil.Text = tabla.Rows[0]["TELEFONO2"].ToString();
            txtCIF.Text = tabla.Rows[0]["CIF"].ToString();
            estado = tabla.Rows[0]["BLOQUEADO"].ToString();
            // A BLOQUEADO of 1 checks the box, and btnok_Click writes 1 back when it is checked,
            // so the flag round-trips unchanged.
            if (estado == "1") chkactivo.IsChecked = true; else chkactivo.IsChecked = false;
        }

        /// <summary>
        /// Checks the fields in this order and stops at the first problem, focusing that editor and
        /// showing a message: name, business name, uniqueness of the business name, address, then
        /// mobile. A field counts as empty only when it is exactly "", so a field holding only
        /// spaces passes.
        /// </summary>
        private bool validarCampos() {
            System.Data.DataTable tabla;
            string sql = string.Empty;
            if (txtnombre.Text == "") {
                txtnombre.Focus();
                System.Windows.MessageBox.Show("Ingrese el Nombre del Cliente !!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return false;
            } else if (txtrazonsocial.Text == "") {
                txtrazonsocial.Focus();
                System.Windows.MessageBox.Show("Ingrese la Razon Social del Cliente !!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return false;
            } else {
                // In New mode, any row with the same business name blocks saving. In Edit mode the
                // row being edited is excluded, so a customer may keep its own name.
                switch (op) {
                case 1:
                    sql = "Select * from CLIENTESC WHERE RAZONSOCIAL='" + Literal(txtrazonsocial.Text) + "'";
                    break;
                case 2:
                    sql = "Select * from CLIENTESC WHERE RAZONSOCIAL='" + Literal(txtrazonsocial.Text) + "' and CODIGODECLIENTE<>" + id.ToString();
                    break;
                }
                tabla = cnnfb.LoadTable(sql);
                // A null table is treated the same as finding no duplicate.
                if (tabla != null && tabla.Rows.Count != 0) {
                    txtrazonsocial.Focus();
                    System.Windows.MessageBox.Show("Existe un Cliente con la misma Razon Social!!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return false;
                }
                if (txtdireccion.Text == "") {
                    txtdireccion.Focus();
                    System.Windows.MessageBox.Show("Ingrese la Direccion !!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return false;
                } else if (txtmovil.Text == "") {
                    txtmovil.Focus();
                    System.Windows.MessageBox.Show("Ingrese el Numero de Movil!!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return false;
                } else return true;
            }
        }

        /// <summary>
        /// Reads the check box, validates, then builds an INSERT for op 1 or an UPDATE of the row
        /// in id for op 2. The statement runs only if the user answers Yes.
        /// </summary>
        private void btnok_Click(object sender, System.Windows.RoutedEventArgs e) {
            string sql = string.Empty;
            int bloqueado = 1;
            // A checked box stores 1 in BLOQUEADO and an unchecked one stores 0.
            if (!chkactivo.IsChecked.Value) bloqueado = 0;
            if (!validarCampos()) return;
            try {
                switch (op) {
                case 1:
                    // FECHAALTA gets the current time formatted with the shared
                    // ParametersClass.StrFormatDate pattern. CODIGODECLIENTE is not among the
                    // inserted columns.
                    sql = "Insert into  CLIENTESC(NOMBRE,RAZONSOCIAL,DOMICILIO,CIF,TELEFONO1, TELEFONO2,EMAIL1,FECHAALTA,BLOQUEADO)  values('" + Literal(txtnombre.Text) + "','" + Literal(txtrazonsocial.Text) + "','" + Literal(txtdireccion.Text) + "','" + Literal(txtCIF.Text) + "','" + Literal(txtfono.Text) + "','" + Literal(txtmovil.Text) + "','" + Literal(txtemail.Text) + "','" + System.DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," + bloqueado.ToString() + ")";
                    if (System.Windows.MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) cnnfb.ExeSqlAvisando(sql);
                    break;
                case 2:
                    // Rewrites every editable column and stamps FECHAULTIMAMODIFICACION, for the
                    // row whose key the last grid selection stored.
                    sql = "update  CLIENTESC set   NOMBRE='" + Literal(txtnombre.Text) + "',RAZONSOCIAL='" + Literal(txtrazonsocial.Text) + "',DOMICILIO='" + Literal(txtdireccion.Text) + "',CIF='" + Literal(txtCIF.Text) + "',TELEFONO1='" + Literal(txtfono.Text) + "',TELEFONO2='" + Literal(txtmovil.Text) + "',EMAIL1='" + Literal(txtemail.Text) + "',FECHAULTIMAMODIFICACION='" + System.DateTime.Now.ToString(ParametersClass.StrFormatDate) + "',BLOQUEADO=" + bloqueado.ToString() + " where CODIGODECLIENTE=" + id.ToString();
                    if (System.Windows.MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) cnnfb.ExeSqlAvisando(sql);
                    break;
                }
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show("Error :" + ex.Message, "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
            // Reached whether the user confirmed, declined or hit an error. The page goes back to
            // view mode and the grid is reloaded, so a new customer appears straight away.
            btnCancel_Click(sender, e);
            mostrarClientes();
        }

        /// <summary>
        /// Unlocks the editors for the customer already loaded, keeping its values. Without a prior
        /// selection (id is 0) nothing happens.
        /// </summary>
        private void btnedit_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (id == 0) return;
            lblestado.Text = "EDITAR";
            txtnombre.IsReadOnly = false;
            txtrazonsocial.IsReadOnly = false;
            txtCIF.IsReadOnly = false;
            txtdireccion.IsReadOnly = false;
            txtfono.IsReadOnly = false;
            txtmovil.IsReadOnly = false;
            txtemail.IsReadOnly = false;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            txtnombre.Focus();
            op = 2;
        }

        /// <summary>
        /// Unlocks and clears the text editors for a new customer. The check box keeps its last
        /// value, and id is left unchanged because the insert does not use it.
        /// </summary>
        private void btnuevo_Click(object sender, System.Windows.RoutedEventArgs e) {
            lblestado.Text = "NUEVO";
            txtnombre.IsReadOnly = false;
            txtrazonsocial.IsReadOnly = false;
            txtCIF.IsReadOnly = false;
            txtdireccion.IsReadOnly = false;
            txtfono.IsReadOnly = false;
            txtmovil.IsReadOnly = false;
            txtemail.IsReadOnly = false;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            txtnombre.Text = "";
            txtnombre.Focus();
            txtrazonsocial.Text = "";
            txtdireccion.Text = "";
            txtfono.Text = "";
            txtmovil.Text = "";
            txtCIF.Text = "";
            txtemail.Text = "";
            op = 1;
        }

        /// <summary>
        /// View mode locks every editor and disables OK while keeping the editors' contents.
        /// Page_Loaded and btnok_Click call it as well as the Cancel button.
        /// </summary>
        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            lblestado.Text = "VER";
            txtnombre.IsReadOnly = true;
            txtrazonsocial.IsReadOnly = true;
            txtdireccion.IsReadOnly = true;
            txtCIF.IsReadOnly = true;
            txtfono.IsReadOnly = true;
            txtmovil.IsReadOnly = true;
            txtemail.IsReadOnly = true;
            chkactivo.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        /// <summary>
        /// Loads the grid first, then puts the page into view mode.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            mostrarClientes();
            btnCancel_Click(sender, e);
        }

        /// <summary>
        /// When the mouse is released inside a data cell of the CDel column, the focused row is
        /// considered for deletion. The customer is refused if VENTA_CABECERA holds any sale with
        /// its code; otherwise it is deleted after a Yes.
        /// </summary>
        private void TableView_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            DevExpress.Xpf.Grid.TableView vista = sender as DevExpress.Xpf.Grid.TableView;
            DevExpress.Xpf.Grid.TableViewHitInfo info = vista.CalcHitInfo(e.OriginalSource as System.Windows.DependencyObject);
            if (info.InRowCell) {
                switch (info.Column.FieldName) {
                case "CDel":
                    System.Data.DataRowView fila = vista.FocusedRow as System.Data.DataRowView;
                    // The customer code is compared with CUSTOMER_ID as quoted text.
                    System.Data.DataTable ventas = cnnfb.LoadTable("Select CUSTOMER_ID from VENTA_CABECERA  where CUSTOMER_ID='" + Literal(fila["CODIGODECLIENTE"].ToString()) + "'");
                    if (ventas.Rows.Count != 0) {
                        System.Windows.MessageBox.Show("El Cliente :" + fila["NOMBRE"].ToString() + "\r no puede ser eliminado, tiene Ventas Asociadas!!!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        break;
                    }
                    if (System.Windows.MessageBox.Show("Esta seguro de Eliminar al Cliente :" + fila["NOMBRE"].ToString() + "?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk) == System.Windows.MessageBoxResult.Yes) {
                        cnnfb.ExeSqlAvisando("Delete from CLIENTESC where CODIGODECLIENTE=" + fila["CODIGODECLIENTE"].ToString());
                        // The grid is reloaded only when a delete was actually run.
                        mostrarClientes();
                    }
                    break;
                }
            }
        }
    }

    public partial class PConfigFamilias : System.Windows.Controls.Page {

        /// <summary>
        /// Data access object created once in the constructor; all reads and writes of the page use
        /// it.
        /// </summary>
        private SQLClassFB cnnfb;

        /// <summary>
        /// Same mode values as the customer page: 1 New, 2 Edit, 3 view. OK is enabled only in
        /// modes 1 and 2.
        /// </summary>
        private int op;

        /// <summary>
        /// CODIGO of the last family selected in the grid, 0 until a row is chosen. Edit and the
        /// update depend on it.
        /// </summary>
        private int id;

        public PConfigFamilias() {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }

        /// <summary>
        /// The same quote-doubling helper as in the customer page. Null becomes empty text.
        /// </summary>
        private static string Literal(string texto) {
            return (texto ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Lists the families in POSICION order. The computed ACTIVA column shows SI when
        /// OCULTARENVENTAS is 0, which is what a checked box stores.
        /// </summary>
        private void mostrarFamilias() {
            System.Data.DataTable tabla = cnnfb.LoadTable("Select f.*, IIf(f.OCULTARENVENTAS=0,'SI','NO') ACTIVA  from FAMILIASDEARTICULOS f  Order by f.POSICION ");
            gridfamilias.ItemsSource = tabla.DefaultView;
        }

        /// <summary>
        /// Adds the three fixed type values to the list before loading the grid and entering view
        /// mode.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            cmbtipo.Items.Add("GEN");
            cmbtipo.Items.Add("MEN");
            cmbtipo.Items.Add("COM");
            mostrarFamilias();
            btnCancel_Click(sender, e);
        }

        /// <summary>
        /// Reloads the focused family from the database into the editors and stores its CODIGO in
        /// id. It returns early when nothing is bound or no data row is focused.
        /// </summary>
        private void gridfamilias_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e) {
            string oculta = string.Empty;
            if (gridfamilias.ItemsSource == null) return;
            if (gridfamilias.View.FocusedRowHandle < 0) return;
            id = System.Convert.ToInt32(gridfamilias.GetFocusedRowCellValue("CODIGO"));
            System.Data.DataTable tabla = cnnfb.LoadTable("select * from FAMILIASDEARTICULOS where CODIGO=" + id.ToString());
            txtnombre.Text = tabla.Rows[0]["DESCRIPCION"].ToString();
            // POSICION is converted to decimal because the spin editor's Value is decimal.
            spnposicion.Value = System.Convert.ToDecimal(tabla.Rows[0]["POSICION"]);
            cmbtipo.Text = tabla.Rows[0]["TIPO"].ToString();
            oculta = tabla.Rows[0]["OCULTARENVENTAS"].ToString();
            // The flag is inverted: OCULTARENVENTAS 0 checks the box, and btnok_Click writes 0
            // back when the box is checked.
            if (oculta == "0") chkactivo.IsChecked = true; else chkactivo.IsChecked = false;
        }

        /// <summary>
        /// Stops at the first failure, in this order: name present, name unique, then type present.
        /// The uniqueness check excludes the edited row in Edit mode.
        /// </summary>
        private bool validarCampos() {
            System.Data.DataTable tabla;
            string sql = string.Empty;
            if (txtnombre.Text == "") {
                txtnombre.Focus();
                System.Windows.MessageBox.Show("Ingrese el Nombre de la Familia !!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return false;
            } else {
                switch (op) {
                case 1:
                    sql = "Select * from FAMILIASDEARTICULOS WHERE DESCRIPCION='" + Literal(txtnombre.Text) + "'";
                    break;
                case 2:
                    sql = "Select * from FAMILIASDEARTICULOS WHERE DESCRIPCION='" + Literal(txtnombre.Text) + "' and CODIGO<>" + id.ToString();
                    break;
                }
                tabla = cnnfb.LoadTable(sql);
                if (tabla != null && tabla.Rows.Count != 0) {
                    txtnombre.Focus();
                    System.Windows.MessageBox.Show("Existe una Familia con el mismo Nombre!!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return false;
                }
                if (cmbtipo.Text == "") {
                    cmbtipo.Focus();
                    System.Windows.MessageBox.Show("Seleccione el tipo de la Familia !!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return false;
                } else return true;
            }
        }

        /// <summary>
        /// Builds an INSERT for op 1 or an UPDATE of the row in id for op 2, and runs it only after
        /// a Yes. It then always returns to view mode and reloads the grid.
        /// </summary>
        private void btnok_Click(object sender, System.Windows.RoutedEventArgs e) {
            string sql = string.Empty;
            int ocultar = 0;
            // An unchecked box stores 1 in OCULTARENVENTAS and a checked one stores 0.
            if (!chkactivo.IsChecked.Value) ocultar = 1;
            if (!validarCampos()) return;
            try {
                switch (op) {
                case 1:
                    // POSICION is taken from the spin editor's text and placed unquoted as a
                    // number. DESCRIPCION and TIPO are quoted through Literal.
                    sql = "Insert into  FAMILIASDEARTICULOS(DESCRIPCION,POSICION,OCULTARENVENTAS,FECHAALTA,TIPO) values('" + Literal(txtnombre.Text) + "'," + spnposicion.Text + "," + ocultar.ToString() + ",'" + System.DateTime.Now.ToString(ParametersClass.StrFormatDate) + "','" + Literal(cmbtipo.Text) + "')";
                    if (System.Windows.MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) cnnfb.ExeSqlAvisando(sql);
                    break;
                case 2:
                    // Rewrites description, position, visibility flag and type, and stamps
                    // FECHAULTIMAMODIFICACION, for the family whose CODIGO is in id.
                    sql = "update  FAMILIASDEARTICULOS set   DESCRIPCION='" + Literal(txtnombre.Text) + "',POSICION=" + spnposicion.Text + ",OCULTARENVENTAS=" + ocultar.ToString() + ",FECHAULTIMAMODIFICACION='" + System.DateTime.Now.ToString(ParametersClass.StrFormatDate) + "',TIPO='" + Literal(cmbtipo.Text) + "' where CODIGO=" + id.ToString();
                    if (System.Windows.MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) cnnfb.ExeSqlAvisando(sql);
                    break;
                }
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show("Error :" + ex.Message, "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
            btnCancel_Click(sender, e);
            mostrarFamilias();
        }

        /// <summary>
        /// Unlike New, this keeps the values loaded from the selected family. It does nothing until
        /// a family has been selected.
        /// </summary>
        private void btnedit_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (id == 0) return;
            lblestado.Text = "EDITAR";
            txtnombre.IsReadOnly = false;
            cmbtipo.IsEnabled = true;
            spnposicion.IsEnabled = true;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            op = 2;
        }

        /// <summary>
        /// Defaults for a new family are type GEN, position 1 and a checked box, so the family
        /// shows as active in the grid.
        /// </summary>
        private void btnuevo_Click(object sender, System.Windows.RoutedEventArgs e) {
            lblestado.Text = "NUEVA";
            txtnombre.IsReadOnly = false;
            cmbtipo.IsEnabled = true;
            spnposicion.IsEnabled = true;
            chkactivo.IsEnabled = true;
            txtnombre.Text = "";
            txtnombre.Focus();
            cmbtipo.Text = "GEN";
            spnposicion.Value = 1m;
            chkactivo.IsChecked = true;
            btnok.IsEnabled = true;
            op = 1;
        }

        /// <summary>
        /// Locks every editor and disables OK. Page_Loaded and btnok_Click call it as well as the
        /// Cancel button.
        /// </summary>
        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            lblestado.Text = "VER";
            txtnombre.IsReadOnly = true;
            cmbtipo.IsEnabled = false;
            spnposicion.IsEnabled = false;
            chkactivo.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        /// <summary>
        /// A click in the CDel column offers to delete the focused family. Deletion is refused
        /// while any ARTICULOS row has FAMILIA equal to its code, compared as quoted text. The grid
        /// is reloaded only after a confirmed delete.
        /// </summary>
        private void TableView_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            DevExpress.Xpf.Grid.TableView vista = sender as DevExpress.Xpf.Grid.TableView;
            DevExpress.Xpf.Grid.TableViewHitInfo info = vista.CalcHitInfo(e.OriginalSource as System.Windows.DependencyObject);
            if (info.InRowCell) {
                switch (info.Column.FieldName) {
                case "CDel":
                    System.Data.DataRowView fila = vista.FocusedRow as System.Data.DataRowView;
                    System.Data.DataTable articulos = cnnfb.LoadTable("Select d.CODIGO from ARTICULOS d where FAMILIA='" + Literal(fila["CODIGO"].ToString()) + "'");
                    if (articulos.Rows.Count != 0) {
                        System.Windows.MessageBox.Show("La Familia :" + fila["DESCRIPCION"].ToString() + "\r no puede ser eliminada, tiene Articulos Asociados!!!", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        break;
                    }
                    if (System.Windows.MessageBox.Show("Esta seguro de Eliminar la Familia :" + fila["DESCRIPCION"].ToString() + "?", "Aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk) == System.Windows.MessageBoxResult.Yes) {
                        cnnfb.ExeSqlAvisando("Delete from familiasdearticulos where CODIGO=" + fila["CODIGO"].ToString());
                        mostrarFamilias();
                    }
                    break;
                }
            }
        }
    }
}
