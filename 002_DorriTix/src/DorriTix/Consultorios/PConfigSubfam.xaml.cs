/*
 * Runs a page that maintains SUBFAMILIAS, where each row has a description, a position and a
 * family code from FAMILIASDEARTICULOS. It uses the same pattern as the user page: op holds the
 * mode (1 new, 2 edit, 3 view) and id holds the focused row's CODIGO. On load the family lookup
 * and the grid are filled, then the form is put in view mode. Saving validates the form, asks for
 * confirmation, runs an INSERT or UPDATE chosen by op, then resets to view mode and reloads the
 * grid.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.LookUp;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for PConfigSubfam.xaml
    /// </summary>
    public partial class PConfigSubfam : Page
    {
        /// <summary>
        /// Database helper shared by every query on the page.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// Form mode read by validarCampos and btnok_Click: 1 for new, 2 for edit, 3 for view.
        /// </summary>
        int op;
        /// <summary>
        /// CODIGO of the focused subfamily. It stays 0 until a row is selected, which stops editing
        /// before then.
        /// </summary>
        int id;
        public PConfigSubfam()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }
        /// <summary>
        /// Escapes single quotes by doubling them and maps null to an empty string.
        /// </summary>
        static string TextoSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }
        void mostrarSubfamilias()
        {
            // The inner join leaves out subfamilies whose FAMILIA has no matching family. Rows are
            // sorted by family code, then by description.
            string strquery = "Select sf.* , f.DESCRIPCION DESFAMILIA from SUBFAMILIAS sf " +
                " inner join FAMILIASDEARTICULOS f on f.CODIGO=sf.FAMILIA " +
                " Order by sf.FAMILIA, sf.DESCRIPCION ";
            DataTable dt = cnnfb.LoadTable(strquery);
            gridsubfamilias.ItemsSource = dt.DefaultView;
        }

        private void cmbfamilia_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {

        }

        /// <summary>
        /// Reloads the selected row by CODIGO and sets the family lookup by EditValue, which is
        /// matched against the CODIGO values loaded in Page_Loaded.
        /// </summary>
        private void gridsubfamilias_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e)
        {
            string strquery = string.Empty;
            if (gridsubfamilias.View.FocusedRowHandle < 0)
                return;
            id = Convert.ToInt32(gridsubfamilias.GetFocusedRowCellValue("CODIGO"));
            strquery = "select * from SUBFAMILIAS where CODIGO=" + id.ToString();
            DataTable dt = cnnfb.LoadTable(strquery);
            txtnombre.Text = dt.Rows[0]["DESCRIPCION"].ToString();
            spnposicion.Value= Convert.ToDecimal(dt.Rows[0]["POSICION"]);
            cmbfamilia.EditValue= dt.Rows[0]["FAMILIA"];
        }
        /// <summary>
        /// Requires a family and a name. The duplicate check compares the description against all
        /// subfamilies, whatever their family, and in edit mode it excludes the current row.
        /// </summary>
        bool validarCampos()
        {
            string strquery = string.Empty;
            if (cmbfamilia.Text == "")
            {
                cmbfamilia.Focus();
                MessageBox.Show("Seleccione la familia !!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }
            else if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el Nombre de la Subfamilia !!", "Aviso",
                   MessageBoxButton.OK,
                   MessageBoxImage.Warning);
                return false;

            }
            //Validar si existe en la base de datos un mismo nombre
            switch (op) { 
                case 1:
                  strquery = "Select * from SUBFAMILIAS WHERE DESCRIPCION='" + TextoSql(txtnombre.Text) + "'"; 
                    break;
                case 2:
                    strquery = "Select * from SUBFAMILIAS WHERE DESCRIPCION='" + TextoSql(txtnombre.Text) + "' and CODIGO<>" + id.ToString();
                    break;
            }
            // A null table counts as no duplicate found.
            DataTable dt = cnnfb.LoadTable(strquery);
            if (dt != null)
                if (dt.Rows.Count != 0) {
                    txtnombre.Focus();
                    MessageBox.Show("Existe una Familia con el mismo Nombre!!", "Aviso",
                       MessageBoxButton.OK,
                       MessageBoxImage.Warning);
                    return false;
                }
            return true;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string strquery = string.Empty;
            if (!validarCampos()) return;

            try
            {
                switch (op)
                {
                    case 1:
                        // POSICION and FAMILIA are inserted unquoted, as numbers, taken from the
                        // spin editor's text and the lookup's EditValue.
                        strquery = "Insert into  SUBFAMILIAS(DESCRIPCION,POSICION,FAMILIA,FECHAALTA)" +
                            " values('" + TextoSql(txtnombre.Text) + "'," + spnposicion.Text + "," + cmbfamilia.EditValue?.ToString() +
                            ",'" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "')";

                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso",
                      MessageBoxButton.YesNo,
                      MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(strquery);
                        break;
                    case 2:
                        strquery = "update  SUBFAMILIAS set " +
                           "DESCRIPCION='" + TextoSql(txtnombre.Text) + "'," +
                           "POSICION=" + spnposicion.Text + "," +
                           "FAMILIA=" + cmbfamilia.EditValue?.ToString() + "," +
                           "FECHAULTIMAMODIFICACION='" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "' where CODIGO=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso",
                      MessageBoxButton.YesNo,
                      MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(strquery);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Aviso",
                 MessageBoxButton.OK,
                 MessageBoxImage.Warning);
            }
            // Always returns to view mode and reloads, whether the user saved, declined or hit an
            // error.
            btnCancel_Click(sender, e);
            mostrarSubfamilias();
        }

        /// <summary>
        /// Requires a selected row before the fields become editable.
        /// </summary>
        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0) return;
            lblestado.Text = "EDITAR";
            txtnombre.IsReadOnly = false;
            cmbfamilia.IsEnabled = true;
            spnposicion.IsEnabled = true;
            btnok.IsEnabled = true;
            op = 2;
        }

        /// <summary>
        /// Clears the name and family, defaults the position to 1 and switches to insert mode.
        /// </summary>
        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "NUEVO";
            txtnombre.IsReadOnly = false;
            cmbfamilia.IsEnabled = true;
            spnposicion.IsEnabled = true;
            btnok.IsEnabled = true;
            txtnombre.Text = "";
            txtnombre.Focus();
            cmbfamilia.Text = "";
            spnposicion.Value = 1;
            op = 1;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "VER";
            txtnombre.IsReadOnly = true;
            cmbfamilia.IsEnabled = false;
            spnposicion.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The family lookup is filled before the grid so that selecting a row can match its
            // FAMILIA value.
            cmbfamilia.ItemsSource = cnnfb.LoadTable("Select CODIGO, DESCRIPCION from FAMILIASDEARTICULOS order by DESCRIPCION").DefaultView;
            mostrarSubfamilias();
            btnCancel_Click(sender, e);
        }
    }
}
