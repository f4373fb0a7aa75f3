/*
 * Lists the table areas stored in AREA_MESAS in a grid and lets the user add, edit and delete
 * them. The field op holds the form mode: btnuevo_Click sets 1 (new), btnedit_Click sets 2 (edit)
 * and btnCancel_Click sets 3 (view). btnok_Click reads op to choose between INSERT and UPDATE, but
 * only after validarCampos rejects an empty or duplicate name. Selecting a grid row copies its
 * values into the editors and keeps its ID in id, which edit mode needs to target the row.
 * Deleting starts from a click in the CDel grid column and is refused while any MESAS row still
 * points at the area.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTix
{
    public partial class PConfigZonas : Page
    {
        /// <summary>
        /// Shared connection helper that every query and statement on this page goes through.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// Mode of the editors: 1 new, 2 edit, 3 view; validarCampos and btnok_Click branch on it.
        /// </summary>
        int op;
        /// <summary>
        /// ID of the focused grid row; stays 0 until a row is selected, which keeps btnedit_Click
        /// from entering edit mode.
        /// </summary>
        int id;

        public PConfigZonas()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }

        private void mostrarZonas()
        {
            // ACTIVA is a derived column, 'SI' when ENABLED is 1 and 'NO' otherwise;
            // gridZonas_SelectedItemChanged reads it back to set the checkbox.
            DataTable tbl = cnnfb.LoadTable("Select t.*, IIf(t.ENABLED=1,'SI','NO') ACTIVA from AREA_MESAS t");
            gridZonas.ItemsSource = tbl.DefaultView;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            mostrarZonas();
            // Reusing the cancel handler starts the page in read-only view mode with op set to 3.
            btnCancel_Click(sender, e);
        }

        private bool validarCampos()
        {
            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el Nombre del Area!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            string SQL = string.Empty;
            switch (op)
            {
                // Doubling single quotes keeps the name inside the SQL literal, so O'Neil is sent
                // as O''Neil; in new mode any existing row with the same name counts as a
                // duplicate.
                case 1: SQL = "Select * from AREA_MESAS WHERE AREA_NAME='" + txtnombre.Text.Replace("'", "''") + "'"; break;
                // In edit mode the row's own ID is excluded, so saving a record without renaming
                // it does not match itself.
                case 2: SQL = "Select * from AREA_MESAS WHERE AREA_NAME='" + txtnombre.Text.Replace("'", "''") + "' and ID<>" + id.ToString(); break;
            }

            DataTable tbl = cnnfb.LoadTable(SQL);
            // A null result is treated as no duplicate, and validation passes.
            if (tbl != null)
            {
                if (tbl.Rows.Count != 0)
                {
                    txtnombre.Focus();
                    MessageBox.Show("Existe un Area Registrada con la misma Descripcion!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
            }
            return true;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string SQL = string.Empty;
            int activa = 1;
            // IsChecked is a nullable bool, so both null and false store 0.
            if (chkactiva.IsChecked != true) activa = 0;

            // Returning here skips btnCancel_Click, so after a failed check the editors stay open
            // for correction.
            if (!validarCampos()) return;

            try
            {
                switch (op)
                {
                    case 1:
                        SQL = "Insert into  AREA_MESAS(AREA_NAME,ENABLED,NRO_MESAS )  " +
                              "values('" + txtnombre.Text.Replace("'", "''") + "'," + activa.ToString() + "," + spnNroMesas.Text + ");";
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(SQL);
                        break;
                    case 2:
                        SQL = "update  AREA_MESAS set   AREA_NAME='" + txtnombre.Text.Replace("'", "''") + "',ENABLED=" + activa.ToString() + ",NRO_MESAS=" + spnNroMesas.Text +
                              " where ID=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(SQL);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Reached after a save, after the user answers No, or after an error: each path goes
            // back to view mode and then reloads the grid.
            btnCancel_Click(sender, e);
            mostrarZonas();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Ver";
            txtnombre.IsReadOnly = true;
            spnNroMesas.IsReadOnly = true;
            chkactiva.IsEnabled = false;
            btnok.IsEnabled = false;
            op = 3;
        }

        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            if (id == 0) return;
            lblestado.Text = "Editar";
            txtnombre.IsReadOnly = false;
            spnNroMesas.IsReadOnly = false;
            chkactiva.IsEnabled = true;
            btnok.IsEnabled = true;
            op = 2;
        }

        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Nueva";
            txtnombre.IsReadOnly = false;
            spnNroMesas.IsReadOnly = false;
            chkactiva.IsEnabled = true;

            txtnombre.Text = "";
            // Defaults for a new area: one table and marked active.
            spnNroMesas.Value = 1;
            chkactiva.IsChecked = true;
            btnok.IsEnabled = true;
            txtnombre.Focus();
            op = 1;
        }

        private void gridZonas_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e)
        {
            string activa = string.Empty;

            if (gridZonas.ItemsSource == null) return;
            // A negative handle means no data row has focus, so the editors keep their current
            // values.
            if (gridZonas.View.FocusedRowHandle < 0) return;

            // Keeping the ID here is what lets the update in btnok_Click and the edit guard act on
            // this row.
            id = Convert.ToInt32(gridZonas.GetFocusedRowCellValue("ID"));
            txtnombre.Text = gridZonas.GetFocusedRowCellValue("AREA_NAME").ToString();
            activa = gridZonas.GetFocusedRowCellValue("ACTIVA").ToString();
            if (activa == "SI") chkactiva.IsChecked = true; else chkactiva.IsChecked = false;
            spnNroMesas.Value = Convert.ToDecimal(gridZonas.GetFocusedRowCellValue("NRO_MESAS"));
        }

        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DevExpress.Xpf.Grid.TableView view = sender as DevExpress.Xpf.Grid.TableView;
            DevExpress.Xpf.Grid.TableViewHitInfo hi = view.CalcHitInfo(e.OriginalSource as DependencyObject);

            // Only clicks that land inside a row cell are handled; clicks on headers or empty
            // space are ignored.
            if (hi.InRowCell)
            {
                switch (hi.Column.FieldName)
                {
                    case "CDel":
                        {
                            DataRowView row = view.FocusedRow as DataRowView;
                            // A single MESAS row with this AREA_ID is enough to block the delete.
                            DataTable tbl = cnnfb.LoadTable("Select AREA_ID from MESAS  where AREA_ID=" + row["ID"].ToString());
                            if (tbl.Rows.Count != 0)
                            {
                                MessageBox.Show("La Zona :" + row["AREA_NAME"].ToString() + "\r no puede ser eliminada, tiene Mesas Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                // Leaves the switch without asking for confirmation, so nothing is
                                // deleted.
                                break;
                            }
                            if (MessageBox.Show("Esta seguro de Eliminar la Zona :" + row["AREA_NAME"].ToString() + "?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                            {
                                cnnfb.ExeSqlAvisando("Delete from AREA_MESAS where ID=" + row["ID"].ToString());
                                // The grid is reloaded only when the delete was confirmed.
                                mostrarZonas();
                            }
                        }
                        break;
                }
            }
        }
    }
}
