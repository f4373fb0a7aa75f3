/*
 * Builds a read-only sales dashboard page. A date range picked with preset toggle chips or two
 * date editors is stored in d1/d2, and Cargar then runs a series of aggregate queries through cnn
 * over completed, non-cancelled sales in that range. KPI texts are filled and compared with the
 * preceding period of equal length. Each chart section reshapes its query result into a common
 * ARG/VAL/CLR table, which BarChart, AreaChart or PieChart binds to a newly built chart placed in
 * a host control. The _cargando flag stops the chip and date handlers from triggering each other
 * while one of them writes the controls.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;

namespace DorriTix
{
    /// <summary>
    /// Dashboard analítico de ventas. Sólo lectura. Los gráficos se arman por
    /// código (sin XAML de DevExpress.Charts) sobre una DataTable en memoria.
    /// </summary>
    public partial class PDashboard : Page
    {
        /// <summary>
        /// Created once in the constructor and shared by every query that Cargar runs.
        /// </summary>
        private readonly SQLClassFB cnn;
        /// <summary>
        /// Set while code writes the chips or date editors, so the change events raised by those
        /// writes return early instead of clearing the chips or reloading again.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Selected range bounds; Cargar uses only their date part and extends d2 to its last
        /// second.
        /// </summary>
        private DateTime d1, d2;

        /// <summary>
        /// Links each detail row to its header through four matching columns; the leading and
        /// trailing spaces keep the concatenated SQL valid.
        /// </summary>
        private const string JOIN = " c.order_no=d.cab_id and c.ws_id=d.ws_id and c.nrocaja=d.nrocaja and c.serie=d.serie ";

        /// <summary>
        /// Parses a colour string such as "#RRGGBB" into a WPF Color.
        /// </summary>
        private static Color Hex(string h) { return (Color)ColorConverter.ConvertFromString(h); }
        private static readonly Color C_TEAL = Hex("#2E7D8C"), C_BRASS = Hex("#B0741E"), C_SAGE = Hex("#6E8B6E"),
            C_CLAY = Hex("#B2603A"), C_PLUM = Hex("#7A5A72"), C_GOLD = Hex("#C9A24E"),
            C_SLATE = Hex("#55707A"), C_OLIVE = Hex("#9A8C4E");
        /// <summary>
        /// Colours handed out in turn to pie slices; the ninth category reuses the first colour.
        /// </summary>
        private static readonly Color[] PAL = { C_TEAL, C_BRASS, C_SAGE, C_CLAY, C_PLUM, C_GOLD, C_SLATE, C_OLIVE };

        public PDashboard()
        {
            InitializeComponent();
            cnn = new SQLClassFB();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard covers the editor writes below so that Fecha_Changed does not run Cargar
            // before the explicit call at the end.
            _cargando = true;
            d2 = DateTime.Today;
            // AddDays(-29) together with today gives a 30-day inclusive window; no chip is checked
            // here.
            d1 = DateTime.Today.AddDays(-29);
            fdesde.EditValue = d1;
            fhasta.EditValue = d2;
            _cargando = false;
            Cargar();
        }

        // ---------------- Eventos de período ----------------
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            if (_cargando) return;
            var btn = sender as ToggleButton;
            _cargando = true;
            // Checks only the clicked chip and unchecks the other three, so the chips behave like
            // radio buttons.
            chipHoy.IsChecked = btn == chipHoy;
            chip7.IsChecked = btn == chip7;
            chip30.IsChecked = btn == chip30;
            chipMes.IsChecked = btn == chipMes;
            d2 = DateTime.Today;
            // For example, chip7 gives today minus 6 days up to today (7 days inclusive), and
            // chipMes starts on the first day of the current month.
            if (btn == chipHoy) d1 = DateTime.Today;
            else if (btn == chip7) d1 = DateTime.Today.AddDays(-6);
            else if (btn == chip30) d1 = DateTime.Today.AddDays(-29);
            else if (btn == chipMes) d1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // These writes raise Fecha_Changed, which the _cargando flag turns into a no-op.
            fdesde.EditValue = d1;
            fhasta.EditValue = d2;
            _cargando = false;
            Cargar();
        }

        private void Fecha_Changed(object sender, EditValueChangedEventArgs e)
        {
            if (_cargando) return;
            _cargando = true;
            // A manual date edit no longer matches a preset, so every chip is cleared under the
            // guard.
            chipHoy.IsChecked = chip7.IsChecked = chip30.IsChecked = chipMes.IsChecked = false;
            _cargando = false;
            // Reloads only when both editors hold a date, which skips the moment when one editor
            // is empty.
            if (fdesde.EditValue is DateTime && fhasta.EditValue is DateTime)
            {
                d1 = (DateTime)fdesde.EditValue; d2 = (DateTime)fhasta.EditValue;
                Cargar();
            }
        }

        private void Cargar()
        {
            try
            {
                // B is the last second of the end day; for example, a d2 of day 30 gives B = day
                // 30 23:59:59, so orders at any time that day are included.
                DateTime A = d1.Date, B = d2.Date.AddDays(1).AddSeconds(-1);

                // comparativa: período anterior de duración equivalente
                int ndias = (B.Date - A.Date).Days + 1;
                // The previous period has the same length and ends one second before A; for a
                // 30-day range, PA is A minus 30 days and PB is the day before A at 23:59:59.
                DateTime PA = A.AddDays(-ndias), PB = A.AddSeconds(-1);

                string fmt = ParametersClass.StrFormatDate;
                // Every query shares this filter: completed orders, not cancelled, with a nonzero
                // ws_id.
                string cab = " c.order_completed=1 and c.order_canceled=0 and c.ws_id<>0 ";
                // Dates are written as text with the application's date format and compared
                // inclusively at both ends.
                string rango = " and c.order_date >= '" + A.ToString(fmt) + "' and c.order_date <= '" + B.ToString(fmt) + "' ";
                string rangoP = " and c.order_date >= '" + PA.ToString(fmt) + "' and c.order_date <= '" + PB.ToString(fmt) + "' ";

                // ---------- KPIs del período ----------
                DataTable k = cnn.LoadTable("select count(*) N, coalesce(sum(c.total),0) V, coalesce(sum(c.total_tip),0) T " +
                    "from venta_cabecera c where " + cab + rango);
                DataTable kp = cnn.LoadTable("select count(*) N, coalesce(sum(c.total),0) V " +
                    "from venta_cabecera c where " + cab + rangoP);
                // Counts item quantities only from detail lines of type GEN.
                DataTable ka = cnn.LoadTable("select coalesce(sum(d.qty),0) ART from venta_detalle d inner join venta_cabecera c on " + JOIN +
                    "where " + cab + " and d.tipo_linea='GEN' " + rango);

                // ToD maps null or DBNull to 0, so an empty period gives zero totals instead of
                // failing.
                double comandas = ToD(k.Rows[0]["N"]), ventas = ToD(k.Rows[0]["V"]), propinas = ToD(k.Rows[0]["T"]);
                double comandasP = ToD(kp.Rows[0]["N"]), ventasP = ToD(kp.Rows[0]["V"]);
                double articulos = ToD(ka.Rows[0]["ART"]);
                // Average ticket is sales divided by orders, for example 500 over 20 orders gives
                // 25; it falls back to 0 when there are no orders, which avoids a division by
                // zero.
                double ticket = comandas > 0 ? ventas / comandas : 0;
                double ticketP = comandasP > 0 ? ventasP / comandasP : 0;

                kpiVentasVal.Text = Eur(ventas);
                kpiComandasVal.Text = comandas.ToString("N0");
                kpiTicketVal.Text = Eur(ticket);
                kpiArticulosVal.Text = articulos.ToString("N0");
                kpiPropinasVal.Text = Eur(propinas);
                // The sub-lines stay blank when their divisor is zero.
                kpiArticulosSub.Text = comandas > 0 ? (articulos / comandas).ToString("N1") + " por comanda" : "";
                kpiPropinasSub.Text = ventas > 0 ? (propinas / ventas * 100).ToString("N1") + "% s/ventas" : "";

                // Each delta compares the current value with the same figure for the previous
                // period.
                SetDelta(kpiVentasDelta, ventas, ventasP);
                SetDelta(kpiComandasDelta, comandas, comandasP);
                SetDelta(kpiTicketDelta, ticket, ticketP);

                // ---------- Evolución (hora o día según amplitud) ----------
                if (ndias <= 1)
                {
                    // A range of a single day is charted by hour, and any longer range by day.
                    ttlTiempo.Text = "VENTAS POR HORA";
                    DataTable ht = cnn.LoadTable("select extract(hour from c.order_date) H, sum(c.total) IMP " +
                        "from venta_cabecera c where " + cab + rango + " group by 1 order by 1");
                    DataTable av = NewAV();
                    // Hours with no sales produce no row, so the axis only shows hours that had
                    // orders; for example, hour 9 becomes "09:00".
                    foreach (DataRow r in ht.Rows) av.Rows.Add(string.Format("{0:00}:00", ToD(r["H"])), ToD(r["IMP"]), C_TEAL);
                    AreaChart(hostTiempo, av);
                }
                else
                {
                    ttlTiempo.Text = "VENTAS POR DÍA";
                    DataTable ht = cnn.LoadTable("select cast(c.order_date as date) DIA, sum(c.total) IMP " +
                        "from venta_cabecera c where " + cab + rango + " group by 1 order by 1");
                    DataTable av = NewAV();
                    // Days with no sales are likewise missing from the series rather than shown as
                    // zero.
                    foreach (DataRow r in ht.Rows) av.Rows.Add(Convert.ToDateTime(r["DIA"]).ToString("dd-MMM"), ToD(r["IMP"]), C_TEAL);
                    AreaChart(hostTiempo, av);
                }

                // ---------- Ventas por tipo ----------
                DataTable dt1 = cnn.LoadTable("select c.order_type T, sum(c.total) IMP from venta_cabecera c where " + cab + rango + " group by 1 order by 2 desc");
                DataTable av2 = NewAV();
                int ci = 0;
                // Rows arrive sorted by amount, so the largest slice gets the first palette
                // colour.
                foreach (DataRow r in dt1.Rows) av2.Rows.Add(TipoOrden(r["T"]), ToD(r["IMP"]), PAL[ci++ % PAL.Length]);
                PieChart(hostTipo, av2);

                // ---------- Forma de pago ----------
                DataTable dt2 = cnn.LoadTable("select c.tipo_pago P, sum(c.total) IMP from venta_cabecera c where " + cab + rango + " group by 1 order by 2 desc");
                DataTable av3 = NewAV();
                ci = 0;
                // The colour counter restarts so this pie also begins at the first palette colour.
                foreach (DataRow r in dt2.Rows) av3.Rows.Add(Pago(r["P"]), ToD(r["IMP"]), PAL[ci++ % PAL.Length]);
                PieChart(hostPago, av3);

                // ---------- Ventas por familia ----------
                DataTable fam = cnn.LoadTable("select f.descripcion FAM, sum(d.sub_total) IMP from venta_detalle d " +
                    "inner join venta_cabecera c on " + JOIN + "inner join articulos a on cast(a.codigo as varchar(20))=d.item_id " +
                    "inner join familiasdearticulos f on f.codigo=a.familia where " + cab + " and d.tipo_linea='GEN' " + rango +
                    " group by 1 order by 2 desc");
                // Inner joins drop lines whose item_id matches no article, or whose article has no
                // matching family.
                BarChart(hostFamilia, ToAV(fam, "FAM", "IMP"), C_BRASS, false);

                // ---------- Top productos ----------
                DataTable top = cnn.LoadTable("select first 10 d.item_description DESCR, sum(d.sub_total) IMP from venta_detalle d " +
                    "inner join venta_cabecera c on " + JOIN + "where " + cab + " and d.tipo_linea='GEN' " + rango +
                    " group by 1 order by 2 desc");
                // The query returns at most the ten best-selling descriptions, drawn as horizontal
                // bars.
                BarChart(hostTop, ToAV(top, "DESCR", "IMP"), C_TEAL, true);

                // ---------- Camareros ----------
                DataTable cam = cnn.LoadTable("select v.nombre NOM, sum(c.total) IMP from venta_cabecera c inner join vendedores v on cast(v.codigo as varchar(20))=c.responsible " +
                    "where " + cab + rango + " group by 1 order by 2 desc");
                // Orders whose responsible value matches no row in vendedores are left out of this
                // chart.
                BarChart(hostCamareros, ToAV(cam, "NOM", "IMP"), C_SAGE, false);

                // ---------- Franja horaria (mañana/comida/tarde/cena) ----------
                DataTable hm = cnn.LoadTable("select extract(hour from c.order_date) H, sum(c.total) IMP from venta_cabecera c where " + cab + rango + " group by 1");
                DataTable franja = NewAV();
                // Buckets by hour: before 12 is Mañana, 12–15 Comida, 16–19 Tarde, and 20 or later
                // Cena; for example, an order at 15:59 counts as Comida.
                double m = 0, mm = 0, tt = 0, cen = 0;
                foreach (DataRow r in hm.Rows)
                {
                    int h = (int)ToD(r["H"]); double imp = ToD(r["IMP"]);
                    if (h < 12) m += imp; else if (h < 16) mm += imp; else if (h < 20) tt += imp; else cen += imp;
                }
                // All four bands are always added, even at zero, so the chart keeps a fixed shape.
                franja.Rows.Add("Mañana", m, C_SLATE);
                franja.Rows.Add("Comida", mm, C_SLATE);
                franja.Rows.Add("Tarde", tt, C_SLATE);
                franja.Rows.Add("Cena", cen, C_SLATE);
                BarChart(hostFranja, franja, C_SLATE, false);

                // ---------- Día de la semana ----------
                DataTable dw = cnn.LoadTable("select extract(weekday from c.order_date) W, sum(c.total) IMP from venta_cabecera c where " + cab + rango + " group by 1");
                double[] porDia = new double[7];
                // The query's weekday value is used directly as the array index, and days without
                // sales stay 0.
                foreach (DataRow r in dw.Rows) porDia[(int)ToD(r["W"])] += ToD(r["IMP"]);
                string[] nombres = { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };
                // Lists the days Monday first; the last label, Dom, reads weekday value 0.
                int[] orden = { 1, 2, 3, 4, 5, 6, 0 };
                DataTable avDw = NewAV();
                for (int i = 0; i < 7; i++) avDw.Rows.Add(nombres[i], porDia[orden[i]], C_GOLD);
                BarChart(hostDiaSem, avDw, C_GOLD, false);

                // ---------- Mesas ocupadas ----------
                DataTable mes = cnn.LoadTable("select first 8 c.table_id M, sum(c.total) IMP from venta_cabecera c where " + cab +
                    " and c.order_type=2 and c.table_id>0 " + rango + " group by 1 order by 2 desc");
                DataTable avM = NewAV();
                // Limited to table orders (type 2) with a positive table_id and to the eight
                // highest-grossing tables; for example, table 12 is labelled "Mesa 12".
                foreach (DataRow r in mes.Rows) avM.Rows.Add("Mesa " + ToD(r["M"]).ToString("N0"), ToD(r["IMP"]), C_PLUM);
                BarChart(hostMesas, avM, C_PLUM, false);
            }
            catch (Exception e)
            {
                // A failure in any query stops the remaining sections, while sections already
                // drawn keep their new content.
                MessageBox.Show("Error cargando el panel: " + e.Message, "Panel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---------------- Utilidades ----------------
        private static double ToD(object o) { return (o == null || o is DBNull) ? 0 : Convert.ToDouble(o); }

        /// <summary>
        /// Rounds to whole euros with Spanish grouping, for example 12345.6 gives "€ 12.346".
        /// </summary>
        private static string Eur(double v) { return "€ " + v.ToString("N0", CultureInfo.GetCultureInfo("es-ES")); }

        /// <summary>
        /// Common shape for every chart source: label, amount and colour. Only PieChart reads the
        /// colour column; bar charts use one brush for all bars.
        /// </summary>
        private static DataTable NewAV()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ARG", typeof(string));
            dt.Columns.Add("VAL", typeof(double));
            dt.Columns.Add("CLR", typeof(Color));
            return dt;
        }

        private static DataTable ToAV(DataTable src, string argCol, string valCol)
        {
            DataTable dt = NewAV();
            // Null labels become "?"; the colour is a placeholder because these tables feed bar
            // charts, which ignore the colour column.
            foreach (DataRow r in src.Rows)
                dt.Rows.Add(r[argCol] == null || r[argCol] is DBNull ? "?" : r[argCol].ToString(), ToD(r[valCol]), Colors.Transparent);
            return dt;
        }

        private static string TipoOrden(object o)
        {
            // Maps order-type codes to labels; any other code, including an empty one, becomes
            // "Otro".
            string s = (o == null || o is DBNull) ? "" : o.ToString().Trim();
            switch (s) { case "2": return "Mesa"; case "9": return "Llevar"; case "3": return "Delivery"; case "6": return "Recoger"; default: return "Otro"; }
        }

        private static string Pago(object o)
        {
            string s = (o == null || o is DBNull) ? "" : o.ToString().Trim().ToUpper();
            // An unknown non-empty payment type is shown as its upper-cased raw text, and an empty
            // one as "Otro".
            switch (s) { case "CASH": return "Efectivo"; case "TARJETA": return "Tarjeta"; case "MIXTO": return "Mixto"; case "PARCIAL": return "Parcial"; default: return s.Length == 0 ? "Otro" : s; }
        }

        private void SetDelta(TextBlock tb, double cur, double prev)
        {
            // With no previous value the delta text is cleared, which avoids dividing by zero.
            if (prev <= 0) { tb.Text = ""; return; }
            // For example, current 120 against previous 100 gives 20, shown as "▲ 20% vs
            // anterior"; an equal value shows an upward 0%.
            double p = (cur - prev) / prev * 100.0;
            tb.Text = (p >= 0 ? "▲ " : "▼ ") + Math.Abs(p).ToString("N0") + "% vs anterior";
            tb.Foreground = new SolidColorBrush(p >= 0 ? Hex("#2E7D5B") : Hex("#B23A2E"));
        }

        // ---------------- Gráficos ----------------
        // Los gráficos compuestos por código no adoptan bien el tema del chart.
        // Forzamos un render claro al cargar: chart blanco y plot transparente.
        private static Legend HiddenLegend()
        {
            return new Legend { Visibility = Visibility.Collapsed };
        }

        private static ChartControl NuevoChart()
        {
            ChartControl ch = new ChartControl();
            ch.Background = Brushes.White;
            ch.BorderThickness = new Thickness(0);
            // Any failure while applying the theme is swallowed, and the chart then keeps its
            // default look.
            try { ThemeManager.SetThemeName(ch, "Office2019Colorful"); } catch { /* ignorado */ }
            return ch;
        }

        private void BarChart(ContentControl host, DataTable dt, Color color, bool rotated)
        {
            ChartControl ch = NuevoChart();
            ch.Legend = HiddenLegend();
            BarSideBySideSeries2D s = new BarSideBySideSeries2D();
            s.DataSource = dt;
            s.ArgumentDataMember = "ARG";
            s.ValueDataMember = "VAL";
            // One solid brush colours every bar, so the CLR column is not used here.
            s.Brush = new SolidColorBrush(color);
            XYDiagram2D d = new XYDiagram2D();
            d.Rotated = rotated;
            d.Series.Add(s);
            ch.Diagram = d;
            HookLimpiarFondo(ch);
            // Replaces the host's previous chart, so each Cargar builds all charts anew.
            host.Content = ch;
        }

        private void AreaChart(ContentControl host, DataTable dt)
        {
            ChartControl ch = NuevoChart();
            ch.Legend = HiddenLegend();
            AreaSeries2D s = new AreaSeries2D();
            s.DataSource = dt;
            s.ArgumentDataMember = "ARG";
            s.ValueDataMember = "VAL";
            // The fill is the teal colour at alpha 80 of 255, under a fully opaque teal outline.
            s.Brush = new SolidColorBrush(Color.FromArgb(80, C_TEAL.R, C_TEAL.G, C_TEAL.B));
            s.Border = new SeriesBorder { Brush = new SolidColorBrush(C_TEAL) };
            XYDiagram2D d = new XYDiagram2D();
            d.Series.Add(s);
            ch.Diagram = d;
            HookLimpiarFondo(ch);
            host.Content = ch;
        }

        private void PieChart(ContentControl host, DataTable dt)
        {
            ChartControl ch = NuevoChart();
            ch.Legend = HiddenLegend();
            PieSeries2D s = new PieSeries2D();
            s.DataSource = dt;
            s.ArgumentDataMember = "ARG";
            s.ValueDataMember = "VAL";
            // Per-slice colours come from the CLR column that Cargar fills from the palette.
            s.ColorDataMember = "CLR";
            s.LabelsVisibility = true;
            // Each slice label shows its category and its share of the total as a whole
            // percentage.
            s.Label = new SeriesLabel { TextPattern = "{A}: {VP:P0}" };
            SimpleDiagram2D d = new SimpleDiagram2D();
            d.Series.Add(s);
            ch.Diagram = d;
            HookLimpiarFondo(ch);
            host.Content = ch;
        }

        private static void HookLimpiarFondo(ChartControl ch)
        {
            // The styling runs after the chart loads and is queued at Loaded priority, so the
            // diagram's default pane exists by then; before that, ActualDefaultPane can be null.
            ch.Loaded += (object s2, RoutedEventArgs e) =>
                ch.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
                {
                    ch.Background = Brushes.White;
                    XYDiagram2D d2d = ch.Diagram as XYDiagram2D;
                    // XY charts get a transparent pane with only a light domain border, while pie
                    // charts get a transparent diagram; other diagram types are left unchanged.
                    if (d2d != null && d2d.ActualDefaultPane != null)
                    {
                        Pane pane = d2d.ActualDefaultPane;
                        pane.Background = Brushes.Transparent;
                        pane.DomainBrush = Brushes.Transparent;
                        pane.BorderBrush = Brushes.Transparent;
                        pane.DomainBorderBrush = new SolidColorBrush(Hex("#E0D8C6"));
                    }
                    SimpleDiagram2D pie = ch.Diagram as SimpleDiagram2D;
                    if (pie != null) { pie.Background = Brushes.Transparent; pie.BorderBrush = Brushes.Transparent; }
                });
        }
    }
}
