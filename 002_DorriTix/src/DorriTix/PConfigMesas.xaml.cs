/*
 * Maintains the MESAS table: each row has a description, an active flag, a show-name flag, a
 * customer count and an area from AREA_MESAS. The field op holds the mode: btnuevo sets 1
 * (insert), btnedit sets 2 (update) and btnCancel sets 3 (read-only view). The field id holds the
 * ID of the focused grid row, and selecting a row reloads that row into the form. btnok_Click
 * validates, builds and confirms the SQL, then always returns the form to view mode and reloads
 * the grid. Deleting is done by clicking a "CDel" grid cell and is refused when VENTA_CABECERA
 * references the row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using DevExpress.Xpf;
using DevExpress.Xpf.Grid;
using DorriTix.Properties;
namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PConfigMesas.xaml
    /// </summary>
    public partial class PConfigMesas : Page
    {
        /// <summary>
        /// The single database helper for every query and command on this page.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// 1 insert, 2 update, 3 view; validarCampos and btnok_Click branch on it.
        /// </summary>
        int op;
        /// <summary>
        /// ID of the focused row, 0 until a row is selected. It is the WHERE key for updates and
        /// for the duplicate check in edit mode.
        /// </summary>
        int id;
        public PConfigMesas()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }

        private void gridMesas_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            string Activa = string.Empty;
            int mostrarn = 0;
            // Ignores selection events that come before the grid is loaded or that have no focused
            // data row.
            if (gridMesas.ItemsSource == null) return;
            if (gridMesas.View.FocusedRowHandle < 0) return;

            // The form is filled from a fresh read of MESAS by ID rather than from the grid's
            // cached values.
            id = Convert.ToInt32(gridMesas.GetFocusedRowCellValue("ID"));
            DataTable dt = cnnfb.LoadTable("select * from MESAS where ID=" + id);
            txtnombre.Text = dt.Rows[0]["DESCRIPCION"].ToString();

            // ACTIVA is compared as text with "1" and MOSTRAR_NOM as a number with 1; any other
            // value leaves the box unchecked.
            Activa = dt.Rows[0]["ACTIVA"].ToString();
            if (Activa == "1")
                chkactiva.IsChecked = true;
            else
                chkactiva.IsChecked = false;

            mostrarn = Convert.ToInt16(dt.Rows[0]["MOSTRAR_NOM"]);
            if (mostrarn == 1)
                chkmostrarNom.IsChecked = true;
            else
                chkmostrarNom.IsChecked = false;

            spnNroCli.Value = Convert.ToDecimal(dt.Rows[0]["NRO_CLIENTES"]);
            cmbzona.EditValue = dt.Rows[0]["AREA_ID"];
        }

        /// <summary>
        /// Checks three things in order: the name is not empty, no other row has the same
        /// description, and a zone is selected. On the first failure it focuses that field, shows a
        /// message and returns false.
        /// </summary>
        private bool validarCampos()
        {
            DataTable dt;
            string sql = string.Empty;

            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese la Descripcion de la Mesa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // An insert checks against every row. An update leaves out its own ID so that keeping
            // the same name passes. Quotes are doubled, so O'Neil becomes 'O''Neil'.
            switch (op)
            {
                case 1:
                    sql = "Select * from MESAS WHERE DESCRIPCION='" + txtnombre.Text.Replace("'", "''") + "'";
                    break;
                case 2:
                    sql = "Select * from MESAS WHERE DESCRIPCION='" + txtnombre.Text.Replace("'", "''") + "' and ID<>" + id;
                    break;
            }

            dt = cnnfb.LoadTable(sql);
            // A null result is handled like an empty one and counts as no duplicate.
            if (dt != null)
                if (dt.Rows.Count != 0)
                {
                    txtnombre.Focus();
                    MessageBox.Show("Existe una Mesa Registrada con la misma Descripcion!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

            if (cmbzona.Text == "")
            {
                cmbzona.Focus();
                MessageBox.Show("Selecione la Zona de la Mesa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string sql = string.Empty;
            // Only an explicit false gives 0, so an unset (null) checkbox is stored as 1.
            int Activa = 1;
            int nombres = 1;
            if (chkactiva.IsChecked == false) Activa = 0;
            if (chkmostrarNom.IsChecked == false) nombres = 0;
            if (validarCampos() == false) return;

            try
            {
                switch (op)
                {
                    case 1:
                        // The spinner text and the zone's EditValue go into the SQL as written;
                        // only the description is quoted and has its quotes doubled.
                        sql = "Insert into " +
                            " MESAS(DESCRIPCION,ACTIVA,NRO_CLIENTES,AREA_ID,MOSTRAR_NOM" +
                            " )  values(" +
                            "'" + txtnombre.Text.Replace("'", "''") + "'," +
                            Activa + "," +
                            spnNroCli.Text + "," +
                            cmbzona.EditValue + "," + nombres + ");";
                        // Answering No skips the statement, but the code after the switch still
                        // resets the form and reloads the grid.
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(sql);

                        break;
                    case 2:
                        sql = "update " +
                            " MESAS set " +
                            "  DESCRIPCION='" + txtnombre.Text.Replace("'", "''") + "'," +
                            " ACTIVA=" + Activa + "," +
                            " NRO_CLIENTES=" + spnNroCli.Text + "," +
                            " AREA_ID=" + cmbzona.EditValue + "," +
                            " MOSTRAR_NOM=" + nombres +
                            " where ID=" + id;
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(sql);

                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            // Runs after a save, a declined confirmation or a caught exception alike, returning
            // the form to read-only view and refreshing the list.
            btnCancel_Click(sender, e);
            mostrarMesas();
        }

        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0) return;
            lblestado.Text = "Editar";
            txtnombre.IsReadOnly = false;
            spnNroCli.IsReadOnly = false;
            chkactiva.IsEnabled = true;
            chkmostrarNom.IsEnabled = true;
            cmbzona.IsReadOnly = false;
            cmbzona.IsEnabled = true;
            btnok.IsEnabled = true;
            op = 2;
        }

        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Nueva";
            txtnombre.IsReadOnly = false;
            spnNroCli.IsReadOnly = false;
            chkactiva.IsEnabled = true;
            chkmostrarNom.IsEnabled = true;
            cmbzona.IsReadOnly = false;
            cmbzona.IsEnabled = true;
            txtnombre.Text = "";
            spnNroCli.Value = 2;
            chkactiva.IsChecked = true;
            chkmostrarNom.IsChecked = true;
            cmbzona.SelectedIndex = -1;
            btnok.IsEnabled = true;
            txtnombre.Focus();
            op = 1;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Ver";
            txtnombre.IsReadOnly = true;
            spnNroCli.IsReadOnly = true;
            chkactiva.IsEnabled = false;
            chkmostrarNom.IsEnabled = false;
            cmbzona.IsReadOnly = true;
            cmbzona.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        private void mostrarMesas()
        {
            gridMesas.ItemsSource = null;
            // The inner join leaves out any mesa whose AREA_ID has no AREA_MESAS row. MACTIVA
            // turns ACTIVA into SI/NO for display.
            DataTable dt = cnnfb.LoadTable("Select m.*, IIf(m.ACTIVA=1,'SI','NO') MACTIVA, a.AREA_NAME  from MESAS m " +
            " INNER  join AREA_MESAS a on a.ID = m.AREA_ID " +
            " Order by a.AREA_NAME ");
            gridMesas.ItemsSource = dt.DefaultView;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            DataTable dt;
            // The zone list is loaded before the mesas, and btnCancel_Click runs last, so the page
            // opens read-only with op = 3.
            dt = cnnfb.LoadTable("Select ID,AREA_NAME from AREA_MESAS ORDER BY AREA_NAME");
            cmbzona.ItemsSource = dt.DefaultView;
            mostrarMesas();
            btnCancel_Click(sender, e);
        }

        /// <summary>
        /// Only clicks on a data cell in the "CDel" column do anything; the row acted on is the
        /// focused row.
        /// </summary>
        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TableView View = sender as TableView;
            TableViewHitInfo hitInfo = View.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (hitInfo.InRowCell)
            {
                object cellValue = View.Grid.GetCellValue(hitInfo.RowHandle, hitInfo.Column);
                switch (hitInfo.Column.FieldName)
                {
                    case "CDel":
                        DataRowView rowSelect = View.FocusedRow as DataRowView;
                        // Any sale header with this TABLE_ID blocks the delete.
                        DataTable dt = cnnfb.LoadTable("Select TABLE_ID from VENTA_CABECERA " +
                            " where TABLE_ID=" + rowSelect["ID"]);
                        if (dt.Rows.Count != 0)
                        {
                            MessageBox.Show("La Mesa :" + rowSelect["DESCRIPCION"] + "\r" +
                                " no puede ser eliminada, tiene Ventas Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }

                        if (MessageBox.Show("Esta seguro de Eliminar la Mesa :" + rowSelect["DESCRIPCION"] + "?", "Aviso",
                            MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                        {
                            // After a confirmed delete the grid is rebuilt from the database.
                            cnnfb.ExeSqlAvisando("Delete from MESAS where ID=" + rowSelect["ID"]);
                            mostrarMesas();
                        }
                        break;
                }
            }
        }
    }
}
