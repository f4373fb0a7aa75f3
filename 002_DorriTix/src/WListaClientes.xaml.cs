/*
 * Shows every customer from CLIENTESC in a grid sorted by name and lets the user add, edit or
 * delete customers, or pick one to return to the caller. A caller that sets swselec before the
 * window loads gets a visible select button, and double-clicking then selects instead of editing.
 * The chosen code and name stay in codcli and nomcli after the window closes. Add and edit open a
 * Wcliente dialog and reload the grid only when it reports a save. Deletion starts from a grid
 * cell and is refused while sales reference the customer.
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
    /// Interaction logic for WListaClientes.xaml
    /// </summary>
    public partial class WListaClientes : Window
    {
        SQLClassFB cnnfb;
        private int id;
        public bool swselec;
        public int codcli;
        public String nomcli;

        public WListaClientes()
        {
            InitializeComponent();

            cnnfb = new SQLClassFB();
            swselec = false;
            id = 0;
            codcli = 0;
            nomcli = "";
        }

        private void mostrarClientes()
        {
            // The extra ACTIVO column reads 'SI' when BLOQUEADO is 1 and 'NO' for any other value.
            DataTable dt = cnnfb.LoadTable("Select c.*, IIf(c.BLOQUEADO=1,'SI','NO') ACTIVO  from CLIENTESC c  Order by c.NOMBRE ");
            gridClientes.ItemsSource = dt.DefaultView;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mostrarClientes();
            // Hidden keeps the button's layout space while it is not shown.
            if (swselec) btnselec.Visibility = Visibility.Visible;
            else btnselec.Visibility = Visibility.Hidden;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TableView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TableView view = sender as TableView;
            GridControl grid = view.Grid;
            TableViewHitInfo hitInfo = view.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (hitInfo.InRowCell)
            {
                object cellValue = view.Grid.GetCellValue(hitInfo.RowHandle, hitInfo.Column);
                // Only clicks on the "CDel" column act; clicks on other cells fall through.
                switch (hitInfo.Column.FieldName)
                {
                    case "CDel":
                        DataRowView dr = view.FocusedRow as DataRowView;
                        // Doubling single quotes lets the code sit inside the quoted SQL literals
                        // below.
                        string codigo = dr["CODIGODECLIENTE"].ToString().Replace("'", "''");
                        DataTable dtvc = cnnfb.LoadTable("Select CUSTOMER_ID from VENTA_CABECERA  where CUSTOMER_ID='" + codigo + "'");

                        // Even one matching sale blocks the deletion.
                        if (dtvc.Rows.Count != 0)
                        {
                            MessageBox.Show("El Cliente :" + dr["NOMBRE"].ToString() + "\r no puede ser eliminado, tiene Ventas Asociadas!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            if (MessageBox.Show("Esta seguro de Eliminar al Cliente :" + dr["NOMBRE"].ToString() + "?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            {
                                cnnfb.ExeSqlAvisando("Delete from CLIENTESC where CODIGODECLIENTE='" + codigo + "'");
                                mostrarClientes();
                            }
                        }

                        break;
                }
            }

        }

        private void btnedit_Click(object sender, RoutedEventArgs e)
        {
            Wcliente win = new Wcliente();
            win.op = 2;
            win.id = Convert.ToInt32(gridClientes.GetFocusedRowCellValue("CODIGODECLIENTE"));
            win.ShowDialog();
            if (win.swgrabado) mostrarClientes();
        }

        private void btnuevo_Click(object sender, RoutedEventArgs e)
        {
            Wcliente win = new Wcliente();
            win.op = 1;
            win.ShowDialog();
            if (win.swgrabado) mostrarClientes();
        }

        private void btnselec_Click(object sender, RoutedEventArgs e)
        {
            // These stay 0 and "" when the window is closed through cancel.
            codcli = Convert.ToInt32(gridClientes.GetFocusedRowCellValue("CODIGODECLIENTE"));
            nomcli = gridClientes.GetFocusedRowCellValue("NOMBRE").ToString();
            Close();
        }

        private void TableView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            if (gridClientes.SelectedItem != null)
            {

                // The null event arguments are harmless here because neither handler reads them.
                if (swselec) btnselec_Click(sender, null);
                else
                    btnedit_Click(sender, null);
            }

           
        }
    }
}
