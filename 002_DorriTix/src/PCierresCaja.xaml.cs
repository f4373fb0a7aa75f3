/*
 * Lists closed cash-register shifts in a date range and shows, for the selected shift, its
 * cash-count breakdown and its cash movements. CargarCierres queries the shifts, adds computed
 * columns per row and binds them to gridCierres; selecting a row then makes
 * gridCierres_SelectedItemChanged fill the count panel through PoblarArqueo and load that shift's
 * movements. The cargando flag is shared by the handlers so that setting the date editors from
 * code triggers one reload instead of one per editor. Exports build a separate formatted grid over
 * the same rows and write it to Excel or PDF.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Editors;

namespace DorriTix
{
    public partial class PCierresCaja : Page
    {
        private readonly SQLClassFB cnnfb = new SQLClassFB();
        /// <summary>
        /// While true, Filtro_Changed does nothing; it starts true so editor events raised before
        /// Page_Loaded finishes are ignored.
        /// </summary>
        private bool cargando = true;

        /// <summary>
        /// Brushes for the difference label: PincelFalta for a negative DIFERENCIA, PincelSobra for
        /// a positive one, PincelOk for zero.
        /// </summary>
        private static readonly Brush PincelFalta = new SolidColorBrush(Color.FromRgb(178, 58, 46));
        private static readonly Brush PincelSobra = new SolidColorBrush(Color.FromRgb(176, 116, 30));
        private static readonly Brush PincelOk = new SolidColorBrush(Color.FromRgb(46, 125, 91));

        public PCierresCaja()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Both dates are set with reloading suppressed, then the list loads once, covering the
            // last 30 days up to today.
            cargando = true;
            dtHasta.EditValue = DateTime.Today;
            dtDesde.EditValue = DateTime.Today.AddDays(-30);
            cargando = false;
            CargarCierres();
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            if (cargando) return;
            CargarCierres();
        }

        private void btnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both dates under the flag gives a single reload with no date condition, so
            // every closed shift is listed.
            cargando = true;
            dtDesde.EditValue = null;
            dtHasta.EditValue = null;
            cargando = false;
            CargarCierres();
        }

        private void CargarCierres()
        {
            try
            {
                // Only shifts with SHIFT_END set, meaning already closed, are listed; each date
                // condition is appended only when its editor holds a DateTime.
                string where = " WHERE s.SHIFT_END IS NOT NULL ";
                if (dtDesde.EditValue is DateTime)
                    where += " AND s.SHIFT_DATE >= '" + ((DateTime)dtDesde.EditValue).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' ";
                // The upper bound is the day after Hasta with a strict less-than, so a shift dated
                // any time on the Hasta day is still included.
                if (dtHasta.EditValue is DateTime)
                    where += " AND s.SHIFT_DATE < '" + ((DateTime)dtHasta.EditValue).AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' ";

                // The two correlated subqueries split the shift's CAJA_TRANS amounts: TIPO 1 sums
                // into RETIROS_INT, any other non-null TIPO into INGRESOS_INT, and COALESCE turns
                // a shift with no movements into 0.
                DataTable t = cnnfb.LoadTable(
                    "SELECT s.SHIFT_ID, s.SHIFT_DATE, s.SHIFT_START, s.SHIFT_END," +
                    "        s.TOTAL_EFEC, s.TOTAL_VISA, s.TOTAL, s.FONDO, s.MONTO_RETIRO," +
                    "        s.MONTO_REAL, s.MONTO_TEORICO, s.DIFERENCIA, s.MOTIVO_DESC," +
                    "        e.NOMBRE ABRIO, e1.NOMBRE CERRO," +
                    "        COALESCE((SELECT SUM(ct.MONTO) FROM CAJA_TRANS ct WHERE ct.TURNO = s.SHIFT_ID AND ct.TIPO = 1), 0) RETIROS_INT," +
                    "        COALESCE((SELECT SUM(ct.MONTO) FROM CAJA_TRANS ct WHERE ct.TURNO = s.SHIFT_ID AND ct.TIPO <> 1), 0) INGRESOS_INT" +
                    "   FROM SHIFTS s" +
                    "   LEFT JOIN VENDEDORES e  ON e.CODIGO  = s.STARTED_BY" +
                    "   LEFT JOIN VENDEDORES e1 ON e1.CODIGO = s.ENDED_BY " + where +
                    " ORDER BY s.SHIFT_ID DESC");
                // When LoadTable returns null the grid, labels and panel keep whatever they showed
                // before.
                if (t == null) return;

                // Computed columns filled below for each row: FALTA and SOBRA flag the sign of
                // DIFERENCIA, FONDO_INI and CONTADO come from ArqueoCaja.
                t.Columns.Add("FALTA", typeof(bool));
                t.Columns.Add("SOBRA", typeof(bool));
                t.Columns.Add("FONDO_INI", typeof(decimal));
                t.Columns.Add("CONTADO", typeof(decimal));

                decimal totalDiferencia = 0;
                int conDescuadre = 0;
                foreach (DataRow r in t.Rows)
                {
                    // A null DIFERENCIA counts as 0; for example -12.50 sets FALTA true and SOBRA
                    // false, adds -12.50 to the running total and counts one shift with a
                    // difference.
                    decimal dif = Convert.IsDBNull(r["DIFERENCIA"]) ? 0 : Convert.ToDecimal(r["DIFERENCIA"]);
                    r["FALTA"] = dif < 0;
                    r["SOBRA"] = dif > 0;
                    totalDiferencia += dif;
                    if (dif != 0) conDescuadre++;

                    decimal mReal = Convert.IsDBNull(r["MONTO_REAL"]) ? 0 : Convert.ToDecimal(r["MONTO_REAL"]);
                    decimal mTeo = Convert.IsDBNull(r["MONTO_TEORICO"]) ? 0 : Convert.ToDecimal(r["MONTO_TEORICO"]);
                    decimal rets = Convert.IsDBNull(r["RETIROS_INT"]) ? 0 : Convert.ToDecimal(r["RETIROS_INT"]);
                    decimal ings = Convert.IsDBNull(r["INGRESOS_INT"]) ? 0 : Convert.ToDecimal(r["INGRESOS_INT"]);
                    // Null amounts are passed as 0; the opening float is derived by
                    // ArqueoCaja.FondoInicial from the expected, theoretical, income and
                    // withdrawal totals.
                    r["FONDO_INI"] = ArqueoCaja.FondoInicial(mReal, mTeo, ings, rets);

                    decimal fondo = Convert.IsDBNull(r["FONDO"]) ? 0 : Convert.ToDecimal(r["FONDO"]);
                    decimal retiro = Convert.IsDBNull(r["MONTO_RETIRO"]) ? 0 : Convert.ToDecimal(r["MONTO_RETIRO"]);
                    r["CONTADO"] = ArqueoCaja.Contado(fondo, retiro);
                }
                // Marks the computed values as unchanged so the table holds no pending edits.
                t.AcceptChanges();

                gridCierres.ItemsSource = t.DefaultView;
                // Selecting the first row, the highest SHIFT_ID given the descending order, lets
                // the selection handler fill the movements grid and the count panel.
                if (t.Rows.Count > 0) gridCierres.SelectedItem = t.DefaultView[0];
                else
                {
                    // With no rows no selection event fills the detail area, so it is cleared
                    // here.
                    gridMovs.ItemsSource = null;
                    lblmovs.Text = "MOVIMIENTOS DE CAJA — sin cierres en el filtro";
                    LimpiarArqueo();
                }

                // The accumulated difference sums the signed values, so shortages and surpluses
                // offset each other; it uses current-culture separators with two decimals.
                lblAcumulado.Text = totalDiferencia.ToString("#,#0.00");
                // For example one row with no difference reads "1 cierre · 0 con descuadre".
                lblresumen.Text = t.Rows.Count + (t.Rows.Count == 1 ? " cierre" : " cierres") + " · " + conDescuadre + " con descuadre";
            }
            catch (Exception ex)
            {
                // On failure the previous grid content stays and the message is shown over the
                // owning window.
                WdialogmessageNuevo.Aviso(ex.Message, "No se pudieron cargar los cierres", TipoMensaje.Error, Window.GetWindow(this), "Entendido", false);
            }
        }

        private void gridCierres_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            DataRowView fila = gridCierres.SelectedItem as DataRowView;
            // A null selection, such as when the rows are replaced, empties the movements grid and
            // hides the count panel.
            if (fila == null)
            {
                gridMovs.ItemsSource = null;
                LimpiarArqueo();
                return;
            }

            // The panel is filled from the row itself before the query, so it updates even if
            // loading the movements fails.
            PoblarArqueo(fila);

            int turno = Convert.ToInt32(fila["SHIFT_ID"]);
            try
            {
                DataTable t = cnnfb.LoadTable(
                    "SELECT c.FECHA, c.TIPO, c.MONTO, c.GLOSA, v.NOMBRE RESPONSABLE, a.NOMBRE AUTORIZO" +
                    "   FROM CAJA_TRANS c" +
                    "   LEFT JOIN VENDEDORES v ON v.CODIGO = c.RESPON" +
                    "   LEFT JOIN VENDEDORES a ON a.CODIGO = c.AUTORIZA" +
                    "  WHERE c.TURNO = " + turno + " ORDER BY c.FECHA");
                if (t == null)
                {
                    gridMovs.ItemsSource = null;
                    return;
                }

                t.Columns.Add("TIPOTXT", typeof(string));
                decimal ings = 0, rets = 0;
                foreach (DataRow r in t.Rows)
                {
                    // A null TIPO reads as 0 and so is shown and summed as an income; only TIPO 1
                    // is a withdrawal, matching the split used in the shift query for non-null
                    // types.
                    int tipo = Convert.IsDBNull(r["TIPO"]) ? 0 : Convert.ToInt32(r["TIPO"]);
                    decimal monto = Convert.IsDBNull(r["MONTO"]) ? 0 : Convert.ToDecimal(r["MONTO"]);
                    r["TIPOTXT"] = tipo == 1 ? "Retiro" : "Ingreso";
                    if (tipo == 1) rets += monto; else ings += monto;
                }
                t.AcceptChanges();

                gridMovs.ItemsSource = t.DefaultView;
                // The header repeats the shift number, the movement count and the two totals just
                // summed.
                lblmovs.Text = "MOVIMIENTOS DE CAJA DEL TURNO " + turno + "  ·  " + t.Rows.Count +
                               " movimientos  ·  ingresos " + ings.ToString("#,#0.00") + " €  ·  retiros " + rets.ToString("#,#0.00") + " €";
            }
            catch (Exception)
            {
                // On a query failure the movements grid is emptied without a message and the
                // header label is not changed here.
                gridMovs.ItemsSource = null;
            }
        }

        private void PoblarArqueo(DataRowView fila)
        {
            int turno = Convert.ToInt32(fila["SHIFT_ID"]);
            lblArqTitulo.Text = "ARQUEO DEL TURNO " + turno;

            // A missing seller name shows as "?", and a null date leaves the date part empty.
            string abrio = fila["ABRIO"] == DBNull.Value ? "?" : fila["ABRIO"].ToString();
            string cerro = fila["CERRO"] == DBNull.Value ? "?" : fila["CERRO"].ToString();
            string dia = fila["SHIFT_DATE"] == DBNull.Value ? "" : Convert.ToDateTime(fila["SHIFT_DATE"]).ToString("dd/MM/yyyy");
            lblArqSub.Text = dia + "   ·   abrió " + abrio + "   ·   cerró " + cerro;

            lblArqEfec.Text = Num(fila["MONTO_TEORICO"]);
            lblArqEfec2.Text = Num(fila["TOTAL_EFEC"]);
            lblArqTarj.Text = Num(fila["TOTAL_VISA"]);
            lblArqTotal.Text = Num(fila["TOTAL"]);
            lblArqFondoIni.Text = Num(fila["FONDO_INI"]);
            lblArqIngresos.Text = Num(fila["INGRESOS_INT"]);
            lblArqRetiros.Text = Num(fila["RETIROS_INT"]);
            lblArqEsperado.Text = Num(fila["MONTO_REAL"]);
            lblArqContado.Text = Num(fila["CONTADO"]);
            lblArqRetiroCierre.Text = Num(fila["MONTO_RETIRO"]);

            // The difference's sign picks the label colour; a null counts as zero and so gets
            // PincelOk while Num shows a dash.
            decimal dif = fila["DIFERENCIA"] == DBNull.Value ? 0 : Convert.ToDecimal(fila["DIFERENCIA"]);
            lblArqDife.Text = Num(fila["DIFERENCIA"]);
            lblArqDife.Foreground = dif < 0 ? PincelFalta : (dif > 0 ? PincelSobra : PincelOk);

            // The reason card is shown only when the trimmed text is not empty, so a blank-only
            // reason hides it.
            string motivo = fila["MOTIVO_DESC"] == DBNull.Value ? "" : fila["MOTIVO_DESC"].ToString().Trim();
            if (motivo.Length > 0)
            {
                lblArqMotivo.Text = motivo;
                tarjetaArqMotivo.Visibility = Visibility.Visible;
            }
            else
            {
                tarjetaArqMotivo.Visibility = Visibility.Collapsed;
            }

            // Showing the panel and hiding the empty-state label is the reverse of LimpiarArqueo.
            panelArqueo.Visibility = Visibility.Visible;
            lblArqVacio.Visibility = Visibility.Collapsed;
        }

        private void LimpiarArqueo()
        {
            panelArqueo.Visibility = Visibility.Collapsed;
            lblArqVacio.Visibility = Visibility.Visible;
        }

        private static string Num(object v)
        {
            // Null values show as a dash; others use the same two-decimal, grouped format as the
            // summary labels.
            return v == DBNull.Value ? "—" : Convert.ToDecimal(v).ToString("#,#0.00");
        }

        private void btnExcel_Click(object sender, RoutedEventArgs e) { Exportar(true); }
        private void btnPdf_Click(object sender, RoutedEventArgs e) { Exportar(false); }

        /// <summary>
        /// Exporta desde un GridControl réplica con formato de columnas, alojado en una
        /// ventana fuera de pantalla que se cierra al terminar sea cual sea el resultado.
        /// </summary>
        private void Exportar(bool excel)
        {
            // VisibleRowCount is checked before opening the save dialog, so an empty list never
            // prompts for a file.
            if (gridCierres.VisibleRowCount == 0)
            {
                WdialogmessageNuevo.Aviso("No hay cierres que exportar con el filtro actual.", "Nada que exportar", TipoMensaje.Advertencia, Window.GetWindow(this), "Entendido", false);
                return;
            }

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // The suggested name carries the current date and time down to the minute; only the
            // extension and filter depend on the format.
            dlg.FileName = "Cierres_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            dlg.DefaultExt = excel ? ".xlsx" : ".pdf";
            dlg.Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf";
            // ShowDialog returns a nullable bool, so both cancel and null end the export here.
            if (dlg.ShowDialog() != true) return;

            Window ventana = null;
            try
            {
                GridControl grid = ConstruirGridExport();
                // The export grid is hosted in a borderless window placed far off-screen, not in
                // the taskbar and not activated, so it is shown and laid out without the user
                // seeing it.
                ventana = new Window
                {
                    Width = 1500, Height = 500,
                    WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000,
                    Content = grid
                };
                ventana.Show();
                // Layout is forced before exporting so the freshly shown grid has been measured
                // and arranged.
                grid.UpdateLayout();

                // The cast holds because ConstruirGridExport always creates a TableView.
                TableView tv = grid.View as TableView;
                if (excel) tv.ExportToXlsx(dlg.FileName);
                else tv.ExportToPdf(dlg.FileName);

                WdialogmessageNuevo.Aviso("Guardado en " + dlg.FileName, "Exportación completada", TipoMensaje.Exito, Window.GetWindow(this), "Entendido", false);
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso(ex.Message, "No se pudo exportar", TipoMensaje.Error, Window.GetWindow(this), "Entendido", false);
            }
            finally
            {
                // The window is closed whether the export succeeded or failed, and any error from
                // closing is ignored.
                if (ventana != null) { try { ventana.Close(); } catch { } }
            }
        }

        /// <summary>GridControl exclusivo para exportar a disco, con formato de columnas.</summary>
        private GridControl ConstruirGridExport()
        {
            // The export grid binds to the same view as gridCierres, so it carries the currently
            // filtered rows and the computed columns, but only the columns added below, in this
            // order.
            GridControl grid = new GridControl
            {
                ItemsSource = gridCierres.ItemsSource,
                AutoGenerateColumns = AutoGenerateColumnsMode.None,
                View = new TableView { ShowGroupPanel = false, AllowEditing = false }
            };

            ColExport(grid, "SHIFT_ID", "Turno", null);
            ColExport(grid, "SHIFT_DATE", "Fecha", "dd/MM/yyyy");
            ColExport(grid, "SHIFT_START", "Desde", "HH:mm");
            ColExport(grid, "SHIFT_END", "Hasta", "HH:mm");
            ColExport(grid, "ABRIO", "Abrió", null);
            ColExport(grid, "CERRO", "Cerró", null);
            ColExport(grid, "FONDO_INI", "Fondo inicial", "N2");
            ColExport(grid, "TOTAL_EFEC", "Ventas efectivo", "N2");
            ColExport(grid, "TOTAL_VISA", "Ventas tarjeta", "N2");
            ColExport(grid, "TOTAL", "Total facturado", "N2");
            ColExport(grid, "INGRESOS_INT", "Ingresos de caja", "N2");
            ColExport(grid, "RETIROS_INT", "Retiros de caja", "N2");
            ColExport(grid, "MONTO_REAL", "Debería haber", "N2");
            ColExport(grid, "CONTADO", "Efectivo contado", "N2");
            ColExport(grid, "MONTO_RETIRO", "Retirado al cierre", "N2");
            ColExport(grid, "FONDO", "Fondo tras retirada", "N2");
            ColExport(grid, "DIFERENCIA", "Descuadre", "N2");
            ColExport(grid, "MOTIVO_DESC", "Motivo del descuadre", null);

            return grid;
        }

        private static void ColExport(GridControl grid, string field, string header, string fmt)
        {
            GridColumn col = new GridColumn { FieldName = field, Header = header };
            // Columns without a format get no edit settings; N2 columns are right-aligned, while
            // date and time formats keep the default alignment.
            if (fmt != null)
            {
                col.EditSettings = new DevExpress.Xpf.Editors.Settings.TextEditSettings
                {
                    DisplayFormat = fmt,
                    HorizontalContentAlignment = fmt == "N2"
                        ? DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Right
                        : DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Default
                };
            }
            grid.Columns.Add(col);
        }
    }
}
