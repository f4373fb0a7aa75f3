/*
 * Admin page for creating, editing and deleting the modifiers stored in INSTRUCTIONES, shown in a
 * grid with their family names. Selecting a grid row copies its values into the edit fields and
 * records its CODIGO in id. The New, Edit and Cancel buttons set the mode in op and unlock or lock
 * the fields. OK validates the fields, builds an INSERT or UPDATE for that mode, asks for
 * confirmation, runs it, then returns to view mode and reloads the grid. Deletion is started from
 * a grid cell and is refused while ARTICULOS_EXTRA still refers to the modifier.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Modificadores por familia (INSTRUCTIONES): notas (TIPO 'I') y extras (TIPO 'E')
    /// que la venta ofrece para los artículos de esa familia.
    /// </summary>
    public partial class PModificadores : Page
    {
        SQLClassFB cnnfb;
        /// <summary>
        /// Current mode: 1 new, 2 edit, 3 view. btnok_Click only acts in modes 1 and 2, and
        /// validarCampos uses mode 2 to exclude the row being edited.
        /// </summary>
        int op;
        /// <summary>
        /// CODIGO of the focused grid row. It stays 0 until a row is selected, which keeps
        /// btnedit_Click from entering edit mode, and it is the key used by the UPDATE and the
        /// duplicate check.
        /// </summary>
        int id;

        public PModificadores()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            id = 0;
        }

        private void mostrarModificadores()
        {
            // The left join keeps modifiers whose family is missing, with an empty FAMILIA.
            // TIPONOM and ACTIVA are display labels, and the selection handler reads ACTIVA back
            // as "SI".
            DataTable tbl = cnnfb.LoadTable("Select i.CODIGO, i.MENU_NAME, i.APPLYTO_CATEGORY, f.DESCRIPCION FAMILIA, i.TIPO, " +
                                            " IIf(i.TIPO='E','EXTRA','NOTA') TIPONOM, i.MAIN_PRICE, i.ROW_INDEX, i.IMAGEN, " +
                                            " IIf(i.ENABLE=1,'SI','NO') ACTIVA " +
                                            " from INSTRUCTIONES i " +
                                            " left join FAMILIASDEARTICULOS f on f.CODIGO = i.APPLYTO_CATEGORY " +
                                            " Order by f.DESCRIPCION, i.TIPO, i.ROW_INDEX");
            gridModificadores.ItemsSource = tbl.DefaultView;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            cmbfamilia.ItemsSource = cnnfb.LoadTable("Select CODIGO, DESCRIPCION from FAMILIASDEARTICULOS order by DESCRIPCION").DefaultView;
            mostrarModificadores();
            // Starts the page in view mode with every field read-only.
            btnCancel_Click(sender, e);
        }

        private string familiaElegida()
        {
            DataRowView fila = cmbfamilia.SelectedItem as DataRowView;
            // Returns an empty string when no family is selected, which validarCampos treats as
            // missing.
            return fila == null ? string.Empty : fila["CODIGO"].ToString();
        }

        private string tipoElegido()
        {
            ComboBoxItem item = cmbtipo.SelectedItem as ComboBoxItem;
            // The stored TIPO code comes from the item's Tag, not from its displayed text.
            return item == null ? string.Empty : item.Tag.ToString();
        }

        private void seleccionarFamilia(string codigo)
        {
            // The selection is cleared first, so a code with no matching family leaves the combo
            // empty and validation then rejects it.
            cmbfamilia.SelectedIndex = -1;
            for (int i = 0; i <= cmbfamilia.Items.Count - 1; i++)
            {
                if (((DataRowView)cmbfamilia.Items[i])["CODIGO"].ToString() == codigo)
                {
                    cmbfamilia.SelectedIndex = i;
                    break;
                }
            }
        }

        private bool validarCampos()
        {
            if (txtnombre.Text.Trim() == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el Nombre del Modificador!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            if (familiaElegida() == "")
            {
                cmbfamilia.Focus();
                MessageBox.Show("Elija la Familia del Modificador!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            if (tipoElegido() == "")
            {
                cmbtipo.Focus();
                MessageBox.Show("Elija el Tipo del Modificador!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // A duplicate is the same trimmed name, family and type. Single quotes are doubled so
            // names such as O'Neil stay valid SQL.
            string SQL = "Select * from INSTRUCTIONES WHERE MENU_NAME='" + txtnombre.Text.Trim().Replace("'", "''") + "'" +
                         " and APPLYTO_CATEGORY=" + familiaElegida() + " and TIPO='" + tipoElegido() + "'";
            // In edit mode the row itself is excluded, so saving it unchanged does not count as a
            // duplicate.
            if (op == 2) SQL += " and CODIGO<>" + id.ToString();

            DataTable tbl = cnnfb.LoadTable(SQL);
            // A null table is treated as having no duplicate, so validation passes.
            if (tbl != null)
            {
                if (tbl.Rows.Count != 0)
                {
                    txtnombre.Focus();
                    MessageBox.Show("Existe un Modificador Registrado con el mismo Nombre en la Familia!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
            }
            return true;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string SQL = string.Empty;
            int activa = 1;
            // Both an unchecked and an indeterminate (null) box store ENABLE 0.
            if (chkactiva.IsChecked != true) activa = 0;

            // View mode (op 3) ignores OK, and validation is not even run.
            if (op != 1 && op != 2) return;
            if (!validarCampos()) return;

            // The invariant culture gives a point decimal separator in the SQL whatever the
            // machine's locale, e.g. 2.5 rather than 2,5.
            string precio = spnPrecio.Value.ToString(CultureInfo.InvariantCulture);
            // The order spinner value is converted to a whole number before it goes into
            // ROW_INDEX.
            string orden = Convert.ToInt32(spnOrden.Value).ToString();

            try
            {
                switch (op)
                {
                    case 1:
                        SQL = "Insert into  INSTRUCTIONES(MENU_NAME,APPLYTO_CATEGORY,TIPO,ENABLE,ROW_INDEX,MAIN_PRICE,IMAGEN)  " +
                              "values('" + txtnombre.Text.Trim().Replace("'", "''") + "'," + familiaElegida() + ",'" + tipoElegido() + "'," +
                              activa.ToString() + "," + orden + "," + precio + ",'" + txtimagen.Text.Trim().Replace("'", "''") + "');";
                        // If the user answers No, nothing is written, but the page still returns
                        // to view mode below.
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(SQL);
                        break;
                    case 2:
                        SQL = "update  INSTRUCTIONES set   MENU_NAME='" + txtnombre.Text.Trim().Replace("'", "''") + "',APPLYTO_CATEGORY=" + familiaElegida() +
                              ",TIPO='" + tipoElegido() + "',ENABLE=" + activa.ToString() + ",ROW_INDEX=" + orden + ",MAIN_PRICE=" + precio +
                              ",IMAGEN='" + txtimagen.Text.Trim().Replace("'", "''") + "'" +
                              " where CODIGO=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            cnnfb.ExeSqlAvisando(SQL);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // This runs after every outcome, including an error or a declined confirmation, so the
            // edit mode always ends here.
            btnCancel_Click(sender, e);
            mostrarModificadores();
        }

        private void habilitar(bool editable)
        {
            txtnombre.IsReadOnly = !editable;
            cmbfamilia.IsEnabled = editable;
            cmbtipo.IsEnabled = editable;
            spnPrecio.IsReadOnly = !editable;
            spnOrden.IsReadOnly = !editable;
            txtimagen.IsReadOnly = !editable;
            chkactiva.IsEnabled = editable;
            // OK is clickable only while the fields are editable.
            btnok.IsEnabled = editable;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Ver";
            habilitar(false);
            op = 3;
        }

        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            // Editing needs a selected row. Otherwise the UPDATE would target CODIGO 0.
            if (id == 0) return;
            lblestado.Text = "Editar";
            habilitar(true);
            op = 2;
        }

        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            lblestado.Text = "Nuevo";
            habilitar(true);

            txtnombre.Text = "";
            // Index 0 is the non-extra type, matching how the selection handler maps any TIPO
            // other than 'E'.
            cmbtipo.SelectedIndex = 0;
            spnPrecio.Value = 0;
            spnOrden.Value = 0;
            txtimagen.Text = "";
            chkactiva.IsChecked = true;
            txtnombre.Focus();
            op = 1;
        }

        private void gridModificadores_SelectedItemChanged(object sender, DevExpress.Xpf.Grid.SelectedItemChangedEventArgs e)
        {
            if (gridModificadores.ItemsSource == null) return;
            // A negative handle means no data row is focused, so the fields keep their values.
            if (gridModificadores.View.FocusedRowHandle < 0) return;

            id = Convert.ToInt32(gridModificadores.GetFocusedRowCellValue("CODIGO"));
            txtnombre.Text = gridModificadores.GetFocusedRowCellValue("MENU_NAME").ToString();
            seleccionarFamilia(gridModificadores.GetFocusedRowCellValue("APPLYTO_CATEGORY").ToString());
            // 'E' selects index 1 and anything else selects index 0, the same split that TIPONOM
            // uses for EXTRA and NOTA.
            cmbtipo.SelectedIndex = gridModificadores.GetFocusedRowCellValue("TIPO").ToString().Trim() == "E" ? 1 : 0;
            object precio = gridModificadores.GetFocusedRowCellValue("MAIN_PRICE");
            // A null price or order in the database is shown as 0.
            spnPrecio.Value = Convert.IsDBNull(precio) ? 0 : Convert.ToDecimal(precio);
            object orden = gridModificadores.GetFocusedRowCellValue("ROW_INDEX");
            spnOrden.Value = Convert.IsDBNull(orden) ? 0 : Convert.ToDecimal(orden);
            txtimagen.Text = gridModificadores.GetFocusedRowCellValue("IMAGEN").ToString();
            // This reads the "SI"/"NO" label produced by the query, not the numeric ENABLE column.
            chkactiva.IsChecked = gridModificadores.GetFocusedRowCellValue("ACTIVA").ToString() == "SI";
        }

        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DevExpress.Xpf.Grid.TableView view = sender as DevExpress.Xpf.Grid.TableView;
            // Hit-testing finds which cell received the click, since the grid reports the click on
            // the whole view.
            DevExpress.Xpf.Grid.TableViewHitInfo hi = view.CalcHitInfo(e.OriginalSource as DependencyObject);

            if (hi.InRowCell)
            {
                switch (hi.Column.FieldName)
                {
                    // Clicking a cell in the CDel column acts as the delete button for the focused
                    // row.
                    case "CDel":
                        {
                            DataRowView row = view.FocusedRow as DataRowView;
                            // Deletion is blocked while any ARTICULOS_EXTRA row refers to this
                            // modifier through COD_EXTRA.
                            DataTable tbl = cnnfb.LoadTable("Select COD_EXTRA from ARTICULOS_EXTRA where COD_EXTRA=" + row["CODIGO"].ToString());
                            if (tbl.Rows.Count != 0)
                            {
                                MessageBox.Show("El Modificador :" + row["MENU_NAME"].ToString() + "\r no puede ser eliminado, tiene Articulos Asociados!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                // This leaves the switch without asking for confirmation or
                                // deleting.
                                break;
                            }
                            if (MessageBox.Show("Esta seguro de Eliminar el Modificador :" + row["MENU_NAME"].ToString() + "?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                            {
                                cnnfb.ExeSqlAvisando("Delete from INSTRUCTIONES where CODIGO=" + row["CODIGO"].ToString());
                                // The grid is reloaded only after a confirmed delete, so the
                                // removed row disappears from the list.
                                mostrarModificadores();
                            }
                        }
                        break;
                }
            }
        }
    }
}
