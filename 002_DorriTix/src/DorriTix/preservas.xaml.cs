/*
 * Shows one day of restaurant reservations from the RESERVAS table in two views: a DevExpress
 * scheduler timeline grouped by area, and a grid, with a side panel for the selected reservation.
 * Each reload queries the day, drops rows without a start time and fills derived columns. It then
 * rebuilds the area resources and the scheduler data source, refreshes the counters and hides the
 * panel. The visible hour range starts at 13–24 and is replaced asynchronously from the
 * reservations API config. Seating a reservation needs an open shift started by the current user
 * and a chosen table, then opens a POS window and reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Scheduling;

namespace DorriTix
{
    public partial class PReservas : Page
    {
        /// <summary>
        /// Database access for the RESERVAS query and the open-shift check.
        /// </summary>
        readonly SQLClassFB cnnfb = new SQLClassFB();
        /// <summary>
        /// Used only to read the reservation hour configuration.
        /// </summary>
        readonly ClassReservasAPI reservasApi = new ClassReservasAPI();

        /// <summary>
        /// The day being shown, starting at today's midnight; prev/next move it one day, and it
        /// feeds both the query and the timeline start.
        /// </summary>
        DateTime _fecha = DateTime.Today;
        /// <summary>
        /// The cleaned table shared by the scheduler, the grid and the counters; each reload
        /// replaces it.
        /// </summary>
        DataTable _tblAppt;
        /// <summary>
        /// Row last shown in the detail panel, set by MostrarDetalle; the seat button does nothing
        /// while it is null.
        /// </summary>
        DataRow _detalleRow;

        // Rango horario de la agenda (por defecto 13 a 24; se toma de la configuración de reservas)
        int _startHour = 13;
        /// <summary>
        /// AplicarRangoTimeline uses the difference as the number of hour columns, so the defaults
        /// 13 and 24 give 11.
        /// </summary>
        int _finishHour = 24;

        // Correlación cita → fila para abrir el detalle
        readonly Dictionary<AppointmentItem, DataRow> _apptRow = new Dictionary<AppointmentItem, DataRow>();

        public PReservas()
        {
            InitializeComponent();
        }

        // ============================================================
        // CARGA
        // ============================================================

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The background handler also fills _apptRow, which the window-showing handler needs
            // to find the row of a clicked appointment.
            scheduler.CustomAppointmentBackground += Scheduler_CustomAppointmentBackground;
            scheduler.AppointmentWindowShowing += Scheduler_AppointmentWindowShowing;

            // The config load runs in the background, so the first CargarDatos uses the default
            // hours; the configured range is applied whenever the API answers.
            OcultarDetalle();
            CargarHorarioConfig();
            CargarDatos();
        }

        private void CargarDatos()
        {
            // Formatted with the current culture, so day and month names follow the machine's
            // language.
            lblFecha.Text = _fecha.ToString("ddd · dd MMM yyyy");
            // The FECHA comparison uses this yyyy-MM-dd text.
            string fDia = _fecha.ToString("yyyy-MM-dd");

            // Trae todas las reservas del día, activas y canceladas
            DataTable raw = cnnfb.LoadTable(
                "SELECT ID, AREA, AREA_NAME, NOMBRE, MESA, NRO_PER, HORA, HORAFIN, NOTA, MOBIL, FUENTE, ESTADO, CANCELADA "
                + "FROM RESERVAS WHERE FECHA = '" + fDia + "'");
            // A null result becomes an empty table with the same columns, so the rest of the load
            // runs with zero rows.
            if (raw == null) raw = NuevaTablaVacia();

            // Columnas derivadas
            if (!raw.Columns.Contains("HHORA")) raw.Columns.Add("HHORA", typeof(string));
            // HHORA holds the HH:mm start text; ESTADO_N holds the normalized code and ESTADO_TXT
            // its label, both for the grid.
            if (!raw.Columns.Contains("ESTADO_TXT")) raw.Columns.Add("ESTADO_TXT", typeof(string));
            if (!raw.Columns.Contains("ESTADO_N")) raw.Columns.Add("ESTADO_N", typeof(string));

            // Limpieza: descarta filas sin hora de inicio (irrepresentables en agenda/grilla)
            // y rellena HORAFIN con una hora después del inicio si viene vacía
            for (int i = raw.Rows.Count - 1; i >= 0; i--)
            {
                // The loop runs from the last row down so that RemoveAt(i) does not shift rows
                // still to be visited.
                DataRow x = raw.Rows[i];
                if (x["HORA"] == null || Convert.IsDBNull(x["HORA"])) { raw.Rows.RemoveAt(i); continue; }
                DateTime hi = Convert.ToDateTime(x["HORA"]);
                // A missing end becomes start plus one hour: a 20:30 reservation with no HORAFIN
                // ends at 21:30.
                if (x["HORAFIN"] == null || Convert.IsDBNull(x["HORAFIN"])) x["HORAFIN"] = hi.AddHours(1);
                x["HHORA"] = hi.ToString("HH:mm");
                x["ESTADO_N"] = EstadoNorm(x);
                x["ESTADO_TXT"] = EstadoTexto(x["ESTADO_N"].ToString());
            }

            _tblAppt = raw;
            // Old appointment items belong to the previous data source; the scheduler refills the
            // map as it paints backgrounds.
            _apptRow.Clear();

            // Only areas that have a reservation that day become scheduler resources.
            DataTable zonas = ConstruirZonas(raw);

            // The scheduler reads start/end from HORA/HORAFIN and places each appointment in the
            // resource whose AREA matches.
            scheduler.DataSource = new DataSource
            {
                AppointmentMappings = new AppointmentMappings
                {
                    Id = "ID",
                    Start = "HORA",
                    End = "HORAFIN",
                    Subject = "NOMBRE",
                    ResourceId = "AREA",
                    Location = "MESA",
                    Description = "NOTA"
                },
                ResourceMappings = new ResourceMappings
                {
                    Id = "AREA",
                    Caption = "AREA_NAME"
                },
                AppointmentsSource = _tblAppt,
                ResourcesSource = zonas
            };
            scheduler.ShowOnlyResourceAppointments = false;

            // Re-applied after the data source changes so the view keeps the configured hours for
            // the current _fecha.
            AplicarRangoTimeline();

            // Grilla administrativa
            grid.ItemsSource = _tblAppt.DefaultView;

            ActualizarStats();
            // Any open panel is closed because its row belonged to the previous table.
            OcultarDetalle();
        }

        /// <summary>Zonas presentes en las reservas del día.</summary>
        private DataTable ConstruirZonas(DataTable raw)
        {
            // Resource table with the same AREA/AREA_NAME column names that ResourceMappings
            // expects.
            DataTable tz = new DataTable();
            tz.Columns.Add("AREA", typeof(int));
            tz.Columns.Add("AREA_NAME", typeof(string));

            var vistos = new HashSet<int>();
            foreach (DataRow r in raw.Rows)
            {
                if (r["AREA"] == null || Convert.IsDBNull(r["AREA"])) continue;
                int a = Convert.ToInt32(r["AREA"]);
                // HashSet.Add returns false for a repeated area, so the first row of each area
                // supplies its caption.
                if (!vistos.Add(a)) continue;
                // A missing name falls back to "Zona " plus the number, e.g. "Zona 5".
                tz.Rows.Add(a, (r["AREA_NAME"] != null && !Convert.IsDBNull(r["AREA_NAME"])) ? r["AREA_NAME"].ToString() : "Zona " + a);
            }
            return tz;
        }

        /// <summary>Ajusta la ventana visible de la agenda y las marcas de hora al rango configurado.</summary>
        private void AplicarRangoTimeline()
        {
            try
            {
                // 13 to 24 gives 11 intervals; Max keeps at least one if the hours are equal or
                // reversed.
                int intervalos = Math.Max(1, _finishHour - _startHour);
                timelineView.TimeScales.Clear();
                timelineView.TimeScales.Add(new TimeScaleDay());
                timelineView.TimeScales.Add(new TimeScaleHour { MinWidth = 70 });
                timelineView.IntervalCount = intervalos;
                // Start moves the scheduler to _fecha at the start hour, e.g. 13:00 of the shown
                // day.
                scheduler.Start = _fecha.AddHours(_startHour);
            }
            catch { /* timeline opcional, nunca rompe la pantalla */ }

            // Encuadra el timeline al rango operativo (se difiere al layout para que ViewportStart tome efecto)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Background priority, after layout, so the viewport can be set; errors
                // are swallowed like the block above.
                try { timelineView.ViewportStart = _fecha.AddHours(_startHour); }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Lee el horario de reservas desde la API de reservas y lo aplica al timeline.</summary>
        private void CargarHorarioConfig()
        {
            // Runs on a worker thread so the API call does not block the page.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    DataTable cfg = reservasApi.GetConfig(null, null);
                    // An empty or missing config leaves the current hours unchanged.
                    if (cfg == null || cfg.Rows.Count == 0) return;
                    int ini = HoraDe(cfg.Rows[0], "horaini", 13);
                    int fin = HoraDe(cfg.Rows[0], "horafin", 24);
                    // A range that does not move forward is cut to one hour: "22:00" and "02:00"
                    // give 22–23.
                    if (fin <= ini) fin = ini + 1;
                    // Fields and controls are touched only through the UI thread's Dispatcher.
                    Dispatcher.Invoke(() => { _startHour = ini; _finishHour = fin; AplicarRangoTimeline(); });
                }
                catch
                {
                    // sin horario configurado se mantiene el rango por defecto
                }
            });
        }

        // ============================================================
        // COLOREADO + DETALLE AL HACER CLIC
        // ============================================================

        private void Scheduler_CustomAppointmentBackground(object sender, CustomAppointmentBackgroundEventArgs e)
        {
            // Correlaciona la cita con su fila
            if (e.SourceObject is DataRowView drv) _apptRow[e.AppointmentItem] = drv.Row;

            // Without a DataRowView the appointment is painted as pending (amber).
            string est = (e.SourceObject is DataRowView drv2) ? EstadoNorm(drv2.Row) : "PEN";
            e.Background = new SolidColorBrush(ColorEstadoFondo(est));
        }

        /// <summary>
        /// The standard appointment window is always cancelled; the panel opens only if the
        /// background handler already mapped this appointment to a row.
        /// </summary>
        private void Scheduler_AppointmentWindowShowing(object sender, AppointmentWindowShowingEventArgs e)
        {
            // Reemplaza la ventana estándar por el panel de detalle
            e.Cancel = true;
            if (e.Appointment != null && _apptRow.TryGetValue(e.Appointment, out DataRow r))
                MostrarDetalle(r);
        }

        /// <summary>
        /// Focusing a grid row shows that reservation in the same panel the scheduler uses.
        /// </summary>
        private void gridView_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // La grilla refresca el panel de detalle
            if (grid.CurrentItem is DataRowView drv)
                MostrarDetalle(drv.Row);
        }

        private void MostrarDetalle(DataRow r)
        {
            _detalleRow = r;

            // HORA and HORAFIN are non-null here because CargarDatos dropped rows without HORA and
            // filled HORAFIN.
            DateTime d = Convert.ToDateTime(r["HORA"]);
            DateTime h = Convert.ToDateTime(r["HORAFIN"]);
            // For example "20:30 – 21:30".
            dtWhen.Text = d.ToString("HH:mm") + " – " + h.ToString("HH:mm");

            dtNombre.Text = Txt(r["NOMBRE"], "—");
            // A null guest count shows "0 pax".
            dtPax.Text = Txt(r["NRO_PER"], "0") + " pax";

            string zona = Txt(r["AREA_NAME"], "—");
            string mesa = Txt(r["MESA"], "");
            // Gives "Terraza · 12" with a table, or "Terraza · sin mesa" without one.
            dtZona.Text = mesa.Length > 0 ? (zona + " · " + mesa) : (zona + " · sin mesa");

            dtOrigen.Text = Txt(r["FUENTE"], "—");
            dtTel.Text = Txt(r["MOBIL"], "—");
            dtNota.Text = Txt(r["NOTA"], "—");

            string est = EstadoNorm(r);
            dtEstado.Text = EstadoTexto(est);
            dtEstado.Foreground = new SolidColorBrush(ColorEstadoTinta(est));
            dtPill.Background = new SolidColorBrush(ColorEstadoFondo(est));

            // The panel column is sized Auto to show it; OcultarDetalle sets it to zero width.
            colDetalle.Width = new GridLength(1, GridUnitType.Auto);
            pnlDetalle.Visibility = Visibility.Visible;
        }

        private void OcultarDetalle()
        {
            pnlDetalle.Visibility = Visibility.Collapsed;
            colDetalle.Width = new GridLength(0);
        }

        private void btnCerrarDet_Click(object sender, RoutedEventArgs e)
        {
            OcultarDetalle();
        }

        private void btnSentar_Click(object sender, RoutedEventArgs e)
        {
            // Seating needs a reservation selected in the panel.
            if (_detalleRow == null) return;

            // Requiere turno abierto por este usuario para abrir una mesa (como WPrinNuevo.VerTurno)
            DataTable tblTurno = cnnfb.LoadTable("Select SHIFT_ID, STARTED_BY from SHIFTS where SHIFT_END IS NULL");
            // Only the first open shift is checked, and the current user ID must equal its
            // STARTED_BY as text.
            if (tblTurno == null || tblTurno.Rows.Count == 0 || ParametersClass.UserID != tblTurno.Rows[0]["STARTED_BY"].ToString())
            {
                MessageBox.Show("Debe abrir el turno para tomar órdenes.", "Reservas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The open shift ID is stored globally before the POS window is opened.
            ParametersClass.NbShift = Convert.ToInt32(tblTurno.Rows[0]["SHIFT_ID"]);

            // Selección visual de mesa
            WMesas wm = new WMesas { Owner = Window.GetWindow(this) };
            wm.ShowDialog();
            // IDMesa stays 0 when the table picker is closed without a choice.
            if (wm.IDMesa == 0) return;   // se canceló → no se sienta nadie

            Window win;
            // ParametersClass.UsarWinPOSNuevo picks which POS window class receives the
            // reservation data.
            if (!ParametersClass.UsarWinPOSNuevo)
            {
                win = new WinPOS();
                win.Owner = Window.GetWindow(this);
            }
            else
            {
                win = new WinPOSNuevo();
                win.Owner = Window.GetWindow(this);
            }

            // Datos de la reserva para la comanda
            ((dynamic)win).ResponID = ParametersClass.UserID;
            ((dynamic)win).TABLEID = wm.IDMesa;        // mesa elegida en la selección visual
            ((dynamic)win).ordertype = 2;              // mesa
            ((dynamic)win).CUSTID = 0;
            ((dynamic)win).CustName = Txt(_detalleRow["NOMBRE"], "");
            ((dynamic)win).CustPhone = Txt(_detalleRow["MOBIL"], "");
            ((dynamic)win).OpSave = 1;
            ((dynamic)win).txtemplado.Text = "Vendedor:" + ParametersClass.UserName;

            ((dynamic)win).ShowDialog();
            // The day is reloaded after the POS window closes.
            CargarDatos();
        }

        // ============================================================
        // NAVEGACIÓN / MODOS DE VISTA
        // ============================================================

        private void btnPrev_Click(object sender, RoutedEventArgs e) { _fecha = _fecha.AddDays(-1); CargarDatos(); }
        private void btnNext_Click(object sender, RoutedEventArgs e) { _fecha = _fecha.AddDays(1); CargarDatos(); }
        private void btnRefrescar_Click(object sender, RoutedEventArgs e) { CargarDatos(); }

        /// <summary>
        /// Both reloads run after the config dialog closes; the hour range arrives asynchronously
        /// and may be applied after the data.
        /// </summary>
        private void btnConfig_Click(object sender, RoutedEventArgs e)
        {
            WConfigReservas wc = new WConfigReservas { Owner = Window.GetWindow(this) };
            wc.ShowDialog();
            CargarHorarioConfig();   // pudo cambiar el rango: lo reaplica
            CargarDatos();
        }

        /// <summary>
        /// The two toggles act as a pair: only one view is visible at a time.
        /// </summary>
        private void tgAgenda_Click(object sender, RoutedEventArgs e)
        {
            tgAgenda.IsChecked = true;
            tgLista.IsChecked = false;
            scheduler.Visibility = Visibility.Visible;
            grid.Visibility = Visibility.Collapsed;
        }

        private void tgLista_Click(object sender, RoutedEventArgs e)
        {
            tgLista.IsChecked = true;
            tgAgenda.IsChecked = false;
            grid.Visibility = Visibility.Visible;
            scheduler.Visibility = Visibility.Collapsed;
        }

        // ============================================================
        // STATS / ESTADOS
        // ============================================================

        private void ActualizarStats()
        {
            // Cancelled rows still count toward reservations and guests: rows with 2, 4 and a
            // cancelled 2 give 3 reservations and 8 guests.
            int rese = 0, comen = 0, conf = 0, pend = 0;
            foreach (DataRow x in _tblAppt.Rows)
            {
                rese++;
                comen += ToInt(x["NRO_PER"]);
                string est = EstadoNorm(x);
                if (est == "CON") conf++;
                else if (est == "PEN") pend++;
            }
            stReservas.Text = rese.ToString();
            stComensales.Text = comen.ToString();
            stConfirmadas.Text = conf.ToString();
            stPendientes.Text = pend.ToString();
        }

        /// <summary>Estado operativo: cancelada → CAN; confirmada → CON; si no → PEN.</summary>
        private static string EstadoNorm(DataRow r)
        {
            // CANCELADA = 1 wins over whatever ESTADO says.
            if (r.Table.Columns.Contains("CANCELADA") && !Convert.IsDBNull(r["CANCELADA"]) && ToInt(r["CANCELADA"]) == 1)
                return "CAN";
            // ESTADO is trimmed and upper-cased, so " con " maps to CON; empty or unknown values
            // end as PEN.
            string est = (r["ESTADO"] != null && !Convert.IsDBNull(r["ESTADO"])) ? r["ESTADO"].ToString().Trim().ToUpper() : "";
            if (est == "CAN") return "CAN";
            if (est == "CON") return "CON";
            return "PEN";
        }

        /// <summary>
        /// The default covers PEN and any other code.
        /// </summary>
        private static string EstadoTexto(string est)
        {
            switch (est)
            {
                case "CON": return "Confirmada";
                case "CAN": return "Cancelada";
                default: return "Pendiente";
            }
        }

        /// <summary>
        /// Shared by the scheduler background and the panel pill, so both show the same color for a
        /// status.
        /// </summary>
        private static Color ColorEstadoFondo(string est)
        {
            switch (est)
            {
                case "CON": return Color.FromRgb(0xC7, 0xEA, 0xD9);   // verde
                case "CAN": return Color.FromRgb(0xEF, 0xE1, 0xE1);   // gris-rojo
                default: return Color.FromRgb(0xFB, 0xEF, 0xD6);   // ámbar  (Pendiente)
            }
        }

        /// <summary>
        /// Darker text color for the status label in the panel.
        /// </summary>
        private static Color ColorEstadoTinta(string est)
        {
            switch (est)
            {
                case "CON": return Color.FromRgb(0x0E, 0x5C, 0x3E);
                case "CAN": return Color.FromRgb(0x72, 0x20, 0x20);
                default: return Color.FromRgb(0x87, 0x53, 0x11);
            }
        }

        private static int HoraDe(DataRow r, string col, int def)
        {
            // A missing column or DBNull returns the default.
            if (!r.Table.Columns.Contains(col) || Convert.IsDBNull(r[col])) return def;
            // The hour is the part before the first colon: "13:00:00" gives 13. Text with no
            // colon, or starting with one, returns the default.
            string s = r[col].ToString();             // p. ej. "13:00:00" o "13:00"
            int i = s.IndexOf(':');
            int h;
            if (i > 0 && int.TryParse(s.Substring(0, i), out h)) return h;
            return def;
        }

        /// <summary>
        /// Null and DBNull count as 0; other values go through Convert.ToInt32.
        /// </summary>
        private static int ToInt(object v) { return (v == null || Convert.IsDBNull(v)) ? 0 : Convert.ToInt32(v); }
        /// <summary>
        /// Null, DBNull and whitespace-only values return the given default; other values are
        /// trimmed.
        /// </summary>
        private static string Txt(object v, string def)
        {
            if (v == null || Convert.IsDBNull(v)) return def;
            string s = v.ToString().Trim();
            return s.Length == 0 ? def : s;
        }

        /// <summary>
        /// Uses the same column names as the query so mappings, cleanup and counters work on an
        /// empty day.
        /// </summary>
        private DataTable NuevaTablaVacia()
        {
            DataTable t = new DataTable();
            foreach (string c in new[] { "AREA", "NRO_PER", "ID" }) t.Columns.Add(c, typeof(int));
            foreach (string c in new[] { "AREA_NAME", "NOMBRE", "MESA", "NOTA", "MOBIL", "FUENTE", "ESTADO" }) t.Columns.Add(c, typeof(string));
            t.Columns.Add("HORA", typeof(DateTime));
            t.Columns.Add("HORAFIN", typeof(DateTime));
            t.Columns.Add("CANCELADA", typeof(int));
            return t;
        }
    }
}
