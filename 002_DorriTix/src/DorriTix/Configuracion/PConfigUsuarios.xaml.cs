/*
 * Runs a page that lists the rows of VENDEDORES in a grid and lets the user view, create, edit or
 * delete them through a form. The fields op and id carry the page state. The mode buttons set op,
 * and grid selection sets id to the focused row's CODIGO. Both validarCampos and btnok_Click read
 * these fields when they build their SQL. On load the grid is filled and the form is put in view
 * mode. Saving validates the form, asks for confirmation, runs the statement, sets the PIN through
 * FijarPin, then returns to view mode and reloads the grid.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for PConfigUsuarios.xaml
    /// </summary>
    public partial class PConfigUsuarios : Page
    {
        /// <summary>
        /// Database helper shared by every query on the page, created once in the constructor.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// Form mode: 1 for new, 2 for edit, 3 for view. The mode buttons set it, and validarCampos
        /// and btnok_Click switch on it to pick INSERT or UPDATE and the matching duplicate checks.
        /// </summary>
        int op;
        /// <summary>
        /// CODIGO of the row last focused in the grid. It stays 0 until a row is selected, and
        /// btnedit_Click uses that 0 to refuse editing.
        /// </summary>
        int id;
        public PConfigUsuarios()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }
        /// <summary>
        /// Doubles single quotes so the text can sit inside an SQL string literal, and turns null
        /// into an empty string; for example a'b becomes a''b.
        /// </summary>
        static string TextoSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }
        void mostrarUsuarios()
        {
            // IIf shows SI in the extra column UACTIVO when ACTIVO is 1 and NO for any other
            // value, so the grid can display a readable flag.
            string strquery = "Select v.*, IIf(v.ACTIVO=1,'SI','NO') UACTIVO "
                           +" from VENDEDORES v "
                           +" Order by v.NOMBRE ";
            DataTable dt = cnnfb.LoadTable(strquery);
            gridUsuarios.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Fills the form by re-reading the whole row from the database by CODIGO rather than
        /// taking the values from the grid.
        /// </summary>
        private void gridUsuarios_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e)
        {
            string strquery = string.Empty;
            // Nothing to show while the grid has no data source.
            if (gridUsuarios.ItemsSource == null)
                return;
            // A negative handle means no data row is focused, so the form is left as it is.
            if (gridUsuarios.View.FocusedRowHandle < 0)
                return;
            id = Convert.ToInt32(gridUsuarios.GetFocusedRowCellValue("CODIGO"));
            //Buscar usuario
            strquery = "select * from VENDEDORES where CODIGO=" + id.ToString();
            DataTable dt = cnnfb.LoadTable(strquery);
            txtnombre.Text = dt.Rows[0]["NOMBRE"].ToString();
            txtdireccion.Text = dt.Rows[0]["DOMICILIO"].ToString();
            txtemail.Text = dt.Rows[0]["EMAIL"].ToString();
            txtfono.Text = dt.Rows[0]["TELEFONO"].ToString();
            txtmovil.Text = dt.Rows[0]["MOVIL"].ToString();
            txtlogin.Text = dt.Rows[0]["USUARIOVGE"].ToString();
            // ACTIVO is compared as text, so only "1" ticks the box; any other value, including
            // null, clears it.
            var _activo = dt.Rows[0]["ACTIVO"].ToString();
            if (_activo == "1")
                chkactivo.IsChecked = true;
            else
                chkactivo.IsChecked = false;

            // Carga la lista de roles la primera vez
            CargarRoles();
            // el ADM es fijo y no se puede cambiar
            bool _esAdm = dt.Rows[0]["NOMBRE"].ToString().Trim().ToUpper() == "ADM";
            // A row named ADM, compared after trimming and upper-casing, is forced to rol 3.
            // Otherwise ROL_ID is used when the column exists and is not null, and rol 1 is the
            // fallback. For example, a row with a null ROL_ID shows rol 1.
            if (_esAdm)
                cmbrol.SelectedValue = 3;
            else if (dt.Columns.Contains("ROL_ID") && !Convert.IsDBNull(dt.Rows[0]["ROL_ID"]))
                cmbrol.SelectedValue = Convert.ToInt32(dt.Rows[0]["ROL_ID"]);
            else
                cmbrol.SelectedValue = 1;   // rol 1 por defecto
            // Locks the role combo only for the ADM row.
            cmbrol.IsEnabled = !_esAdm;
        }

        /// <summary>Carga la lista de roles.</summary>
        void CargarRoles()
        {
            // Loads the roles once; later calls return here because ItemsSource is already set.
            if (cmbrol.ItemsSource != null)
                return;
            // Any load error is swallowed, so the combo stays without items and later
            // SelectedValue assignments find nothing to select. An empty ROLES table also leaves
            // ItemsSource null, so the next call queries again.
            try
            {
                DataTable dtRoles = cnnfb.LoadTable("SELECT ROL_ID, NOMBRE FROM ROLES ORDER BY ROL_ID");
                if (dtRoles != null && dtRoles.Rows.Count > 0)
                    cmbrol.ItemsSource = dtRoles.DefaultView;
            }
            catch (Exception)
            {
                // Si la tabla de roles no existe aún, no rompemos el formulario
            }
        }
        /// <summary>
        /// Checks the fields in a fixed order: name, name uniqueness, address, mobile, login, then
        /// login uniqueness. The first failure focuses its field, shows a warning and returns
        /// false. Phone and email are not required. In edit mode the uniqueness queries exclude the
        /// current row with CODIGO&lt;&gt;id.
        /// </summary>
        bool validarCampos()
        {
            string strquery = string.Empty;
            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el Nombre del Usuario !!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }
            //Validar si existe en la base de datos un mismo nombre
            switch (op)
            {
                case 1:
                    strquery = "Select * from VENDEDORES WHERE NOMBRE='" + TextoSql(txtnombre.Text) + "'";
                    break;
                case 2:
                    strquery = "Select * from VENDEDORES WHERE NOMBRE='" + TextoSql(txtnombre.Text) + "' and CODIGO<>" + id.ToString();
                    break;
            }
            // A null table counts as no duplicate found.
            DataTable dt = cnnfb.LoadTable(strquery);
            if (dt != null)
                if (dt.Rows.Count != 0)
                {
                    txtnombre.Focus();
                    MessageBox.Show("Existe un Usuario con el mismo Nombre!!", "Aviso",
                       MessageBoxButton.OK,
                       MessageBoxImage.Warning);
                    return false;
                }
            if (txtdireccion.Text == "")
            {
                txtdireccion.Focus();
                MessageBox.Show("Ingrese la Direccion !!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }if (txtmovil.Text == "")
            {
                txtmovil.Focus();
                MessageBox.Show("Ingrese el Numero de Movil!!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }
            // In edit mode the login box is read-only, so this only re-checks the stored login
            // against the other rows.
            if (txtlogin.Text == "")
            {
                txtlogin.Focus();
                MessageBox.Show("Ingrese el Usuario de Acceso al Sistema!!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }
            //Validar si existe en la base de datos un mismo login
            switch (op)
            {
                case 1:
                    strquery = "Select * from VENDEDORES WHERE USUARIOVGE='" + TextoSql(txtlogin.Text) + "'";
                    break;
                case 2:
                    strquery = "Select * from VENDEDORES WHERE USUARIOVGE='" + TextoSql(txtlogin.Text) + "' and CODIGO<>" + id.ToString();
                    break;
            }
             dt = cnnfb.LoadTable(strquery);
            if (dt != null)
                if (dt.Rows.Count != 0)
                {
                    txtlogin.Focus();
                    MessageBox.Show("Existe un Usuario con el mismo Login!!", "Aviso",
                       MessageBoxButton.OK,
                       MessageBoxImage.Warning);
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Reads the active flag and role first, then validates, then runs the INSERT or UPDATE
        /// chosen by op inside one try block.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string strquery = string.Empty;
            int activo = 1;
            if(!chkactivo.IsChecked.Value)  activo = 0;
            // Rol elegido; si no hay ninguno, se usa el rol 1
            int rol = cmbrol.SelectedValue == null ? 1 : Convert.ToInt32(cmbrol.SelectedValue);
            // rol>=2 es manager, para mantener la autorización basada en ES_MANAGER
            int manager = rol >= 2 ? 1 : 0;
            // Validation happens before any confirmation dialog, so invalid input never reaches a
            // question to the user.
            if (!validarCampos())
                return;

            try
            {
                switch (op)
                {
                    case 1:
                        // CLAVE is written as an empty string; the PIN is set separately once the
                        // row exists.
                        strquery = "Insert into  VENDEDORES( NOMBRE,DOMICILIO,TELEFONO,MOVIL,EMAIL,FECHAALTA,USUARIOVGE,CLAVE,ACTIVO,ES_MANAGER,ROL_ID)" +
                            " values('" + TextoSql(txtnombre.Text) + "','" + TextoSql(txtdireccion.Text) + "','" + TextoSql(txtfono.Text) + "','" + TextoSql(txtmovil.Text) + "','" + TextoSql(txtemail.Text) +
                            "','" + DateTime.Now.ToString(ParametersClass.StrFormatDate) +
                            "','" + TextoSql(txtlogin.Text) + "','',"+activo.ToString() + "," + manager.ToString() + "," + rol.ToString() +")";

                        // Answering No skips the write, but the form is still reset and the grid
                        // reloaded at the end of the method.
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso",
                      MessageBoxButton.YesNo,
                      MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando(strquery);
                            // El INSERT no devuelve el id: leemos el max(CODIGO) y fijamos el PIN
                            DataTable dtMax = cnnfb.LoadTable("SELECT MAX(CODIGO) FROM VENDEDORES");
                            // Takes MAX(CODIGO) as the new row's code and skips setting the PIN
                            // when the result is null or empty.
                            if (dtMax != null && dtMax.Rows.Count > 0 && !Convert.IsDBNull(dtMax.Rows[0][0]))
                                cnnfb.FijarPin(Convert.ToInt32(dtMax.Rows[0][0]), txtclave.Password);
                        }
                        break;
                    case 2:
                        // USUARIOVGE is not part of the UPDATE, which matches the login box being
                        // read-only in edit mode.
                        strquery = "update  VENDEDORES set " +
                           "NOMBRE='" + TextoSql(txtnombre.Text) + "'," +
                           "DOMICILIO='" + TextoSql(txtdireccion.Text) + "'," +
                           "TELEFONO='" + TextoSql(txtfono.Text) + "'," +
                           "MOVIL='" + TextoSql(txtmovil.Text) + "'," +
                           "EMAIL='" + TextoSql(txtemail.Text) + "'," +
                           "FECHAULTIMAMODIFICACION='" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," +
                           "ACTIVO=" + activo.ToString() + "," + "ES_MANAGER=" + manager.ToString() + "," + "ROL_ID=" + rol.ToString() +
                           " where CODIGO=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso",
                      MessageBoxButton.YesNo,
                      MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando(strquery);
                            // Cambiar el PIN
                            cnnfb.FijarPin(id, txtclave.Password);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported here, and execution still continues to the reset and reload
                // below.
                MessageBox.Show("Error :" + ex.Message, "Aviso",
                 MessageBoxButton.OK,
                 MessageBoxImage.Warning);
            }
            // Runs after every path: save, decline or error. It returns the form to view mode and
            // refreshes the list.
            btnCancel_Click(sender, e);
            mostrarUsuarios();
        }

        /// <summary>
        /// Requires a selected row. Every field except the login becomes editable, and the password
        /// box is cleared for a new PIN.
        /// </summary>
        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0) return;
            lblestado.Text = "EDITAR";
            txtnombre.IsReadOnly = false;
            txtdireccion.IsReadOnly = false;
            txtfono.IsReadOnly = false;
            txtmovil.IsReadOnly = false;
            txtemail.IsReadOnly = false;
            txtlogin.IsReadOnly = true;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            txtclave.Password = "";
            txtclave.IsEnabled = true;
            op = 2;
        }

        /// <summary>
        /// Clears the form, defaults the role to 1 and sets op to 1. id keeps its previous value,
        /// but it is not used when inserting.
        /// </summary>
        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "NUEVO";
            txtnombre.IsReadOnly = false;
            txtdireccion.IsReadOnly = false;
            txtfono.IsReadOnly = false;
            txtmovil.IsReadOnly = false;
            txtemail.IsReadOnly = false;
            txtlogin.IsReadOnly = false;
            chkactivo.IsEnabled = true;
            btnok.IsEnabled = true;
            txtnombre.Text = "";
            txtnombre.Focus();
            txtdireccion.Text = "";
            txtfono.Text = "";
            txtmovil.Text = "";
            txtlogin.Text = "";
            txtemail.Text = "";
            txtclave.Password = "";
            txtclave.IsEnabled = true;
            cmbrol.SelectedValue = 1;
            cmbrol.IsEnabled = true;
            op = 1;
        }

        /// <summary>
        /// Only switches the form back to read-only view with op 3. Field contents, the password
        /// box and the role combo are left as they are.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "VER";
            txtnombre.IsReadOnly = true;
            txtdireccion.IsReadOnly = true;
            txtfono.IsReadOnly = true;
            txtmovil.IsReadOnly = true;
            txtemail.IsReadOnly = true;
            txtlogin.IsReadOnly = true;
            chkactivo.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        /// <summary>
        /// Fills the grid first, then puts the form in view mode.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            mostrarUsuarios();
            btnCancel_Click(sender, e);
        }

        private void txtmovil_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// A click on a cell of the CDel column deletes the focused row's record, but not if
        /// VENTA_CABECERA has rows whose USER_ID equals its CODIGO. The grid is reloaded after a
        /// delete.
        /// </summary>
        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TableView view = sender as TableView;
            TableViewHitInfo info = view.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (info.InRowCell)
            {
                object value = view.Grid.GetCellValue(info.RowHandle, info.Column);
                switch (info.Column.FieldName)
                {
                    case "CDel":
                        // The record comes from the focused row, not from the clicked row handle.
                        var _rowView = view.FocusedRow as DataRowView;
                        //Buscar que no esta usado el Usuario
                       
                        DataTable dt = cnnfb.LoadTable("Select USER_ID from VENTA_CABECERA  where USER_ID=" + _rowView["CODIGO"].ToString());
                        // Any matching sale blocks the delete before the confirmation is shown.
                        if(dt.Rows.Count != 0)
                        {
                            MessageBox.Show("El Usuario :" + _rowView["NOMBRE"].ToString() +"\r no puede ser eliminado, tiene Ventas Asociadas!!!", "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                            break;
                        }
                        if (MessageBox.Show("Esta seguro de Eliminar al Cliente :" + _rowView["NOMBRE"].ToString() + "?", "Aviso",
                     MessageBoxButton.YesNo,
                     MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando("Delete from VENDEDORES where CODIGO=" + _rowView["CODIGO"].ToString());
                            mostrarUsuarios();
                        }
                        break;
                }
            }
        }
    }
}
