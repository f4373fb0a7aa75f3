/*
 * Main point-of-sale screen. It shows the table plan of the selected zone, today's upcoming
 * reservations, today's sales figures with a bar per order type, and the state of the shift and
 * cash drawer. On load it fills parameter defaults and starts a 20-second clock timer. It then
 * loads the logo, reservations, zones and KPIs in that order, so table tiles can already match
 * reservations, and starts a 60-second reservation-sync timer. Clicking a table leases it and
 * opens a modal sale window; after each modal window closes, the plan and KPIs are read again from
 * the database. VerTurno gates new orders, cash movements and the shift button.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using FirebirdSql.Data.FirebirdClient;
using DorriTix.Admin;

namespace DorriTix
{
    /// <summary>
    /// Principal del TPV con la estética del diseño nuevo: plano de mesas por zona,
    /// reservas de hoy, KPIs del día, turno y caja.
    /// </summary>
    public partial class WPrinNuevo : Window
    {
        // El reloj se refresca cada 20 s; las reservas, en su propio timer cada 60 s.
        private DispatcherTimer _reloj;
        /// <summary>
        /// Its Tick only calls SincronizarReservasAsync. Window_Closed stops it together with the
        /// clock.
        /// </summary>
        private DispatcherTimer _timerReservas;
        /// <summary>
        /// One database helper serves every query here, including the call made from the background
        /// sync task.
        /// </summary>
        private SQLClassFB cnnfb;
        /// <summary>
        /// Reservation client. CargarMesas never calls it directly; it is used only through
        /// AsegurarEsquemaLocal and SincronizarReservas.
        /// </summary>
        private ClassReservasAPI reservasApi;
        /// <summary>
        /// Enabled areas ordered by name. CargarZonas replaces it on each reload, and the first row
        /// decides which area is shown.
        /// </summary>
        private DataTable _areas;
        /// <summary>
        /// Today's non-cancelled reservations, ordered by HORA. It is null when the query failed,
        /// and both MostrarProximasReservas and ReservaDeMesa then treat it as empty.
        /// </summary>
        private DataTable _reservasHoy;
        /// <summary>
        /// Set to true only by the Salir button and after a confirmed shift close. Any other close,
        /// such as the user-mismatch exit in VerTurno, leaves it false, and Window_Closed logs the
        /// value.
        /// </summary>
        public bool swCerrar { get; set; }
        /// <summary>
        /// Opening-cash sheet with columns Cant and Monto. VerTurno clears it and refills it by
        /// position from the rows counted when a shift is opened.
        /// </summary>
        private DataTable tblBillMone;
        /// <summary>
        /// Stays -1 until the first CargarMesas. Refresh paths only repaint tables when it is above
        /// zero, so nothing reloads before an area has been shown.
        /// </summary>
        private int _areaActual = -1;
        /// <summary>
        /// Comma-separated fallback lists; WPF uses the first family installed on the machine.
        /// </summary>
        private static readonly FontFamily _serif = new FontFamily("Sitka Text, Constantia, Georgia");
        /// <summary>
        /// Used for times and amounts so digits line up.
        /// </summary>
        private static readonly FontFamily _num = new FontFamily("Bahnschrift, Segoe UI");

        /// <summary>
        /// Only builds helpers and the empty cash sheet. All database work waits for Window_Loaded,
        /// when the controls exist.
        /// </summary>
        public WPrinNuevo()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            reservasApi = new ClassReservasAPI();

            tblBillMone = new DataTable();
            tblBillMone.Columns.Add("Cant", typeof(short));
            tblBillMone.Columns.Add("Monto", typeof(decimal));
        }

        /// <summary>
        /// The whole load runs in one try. If any step throws, for example CargarZonas, which has
        /// no try of its own, the later steps never run: KPIs, the first sync and the reservation
        /// timer are all skipped, and the error is only logged.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // La BD puede estar sin siembra basica: se cae al 1.
                if (ParametersClass.WorkSTID == 0) ParametersClass.WorkSTID = 1;
                // An empty CajaID falls back to a fixed id, so that opening a shift and the caja
                // label always have a value.
                if (string.IsNullOrWhiteSpace(ParametersClass.CajaID)) ParametersClass.CajaID = "100";
                // Printer names are copied from the application settings into the shared
                // parameters; AbrirCajon sends its bytes to prnReceipt.
                ParametersClass.prnReceipt = Properties.Settings.Default.ImpresoraTPV;
                ParametersClass.prnNormal = Properties.Settings.Default.ImpresoraDOC;
                ParametersClass.prnBarra = Properties.Settings.Default.ImpresoraBAR;
                ParametersClass.prnCocina = Properties.Settings.Default.ImpresoraCocina;

                // Called by hand so the time shows at once instead of after the first 20 s; it
                // also runs the first update check.
                Reloj_Tick(null, null);
                _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                _reloj.Tick += Reloj_Tick;
                _reloj.Start();

                // With a blank company name the header keeps the text from the XAML.
                if (!string.IsNullOrWhiteSpace(ParametersClass.Company)) lblEmpresa.Text = ParametersClass.Company;
                lblSub.Text = "TPV Hostelería · v" + ParametersClass.VersionTPV;
                if (!string.IsNullOrWhiteSpace(ParametersClass.UserName))
                {
                    lblUser.Text = ParametersClass.UserName;
                    // The avatar shows up to two initials of the logged-in user.
                    lblAva.Text = Iniciales(ParametersClass.UserName);
                }

                // The order matters. Reservations load before zones because CargarZonas paints
                // tiles through ReservaDeMesa, which reads _reservasHoy, and CargarConfigReservas
                // must run before SincronizarReservasAsync reads the API key.
                CargarLogo();
                MostrarActualizacionSiLaHay();
                CargarConfigReservas();
                // Runs before the RESERVAS query in CargarReservasHoy.
                reservasApi.AsegurarEsquemaLocal(cnnfb);
                CargarReservasHoy();
                CargarZonas();
                CargarKpisYGrafico();
                // The first sync fires immediately instead of waiting 60 s for the timer.
                SincronizarReservasAsync();

                _timerReservas = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _timerReservas.Tick += TimerReservas_Tick;
                _timerReservas.Start();
            }
            catch (Exception ex)
            {
                // Load errors are logged only; the window stays open with whatever parts had
                // already loaded.
                LicenciaLog.Excepcion("WPrinNuevo cargando", ex);
            }
        }

        /// <summary>
        /// Each tick starts a new background sync; a tick does not wait for the previous one to
        /// finish.
        /// </summary>
        private void TimerReservas_Tick(object sender, EventArgs e)
        {
            SincronizarReservasAsync();
        }

        /// <summary>
        /// Stopping both timers ends the ticks that would touch the closed window. Each Stop has
        /// its own try so a failure in one does not skip the other.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SalidaLog.Paso("WPrinNuevo cerrado, swCerrar=" + swCerrar);
            try { if (_reloj != null) _reloj.Stop(); } catch { }
            try { if (_timerReservas != null) _timerReservas.Stop(); } catch { }
        }

        /// <summary>
        /// Sincroniza las reservas en segundo plano y, si llegaron nuevas, refresca la lista
        /// de hoy y el plano de mesas.
        /// </summary>
        private void SincronizarReservasAsync()
        {
            // With no API key there is no sync, neither at load nor on any tick. The key is set in
            // CargarConfigReservas.
            if (string.IsNullOrEmpty(ParametersClass.ApiKeyReservas)) return;
            // The sync runs on the thread pool. Nothing in this lambda touches controls until the
            // BeginInvoke below.
            System.Threading.Tasks.Task.Run(() =>
            {
                // -1 marks a failed sync. Only a positive count of new reservations triggers a
                // refresh, so both 0 and a failure leave the screen as it is.
                int nuevas = -1;
                try { nuevas = reservasApi.SincronizarReservas(cnnfb); } catch { }
                if (nuevas > 0)
                {
                    try
                    {
                        // BeginInvoke queues the refresh on the UI thread, because
                        // CargarReservasHoy and CargarMesas rebuild panels. Errors inside are
                        // logged there and never reach the task.
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                CargarReservasHoy();
                                // Tables are repainted only if an area has been loaded, so
                                // reserved tiles pick up the new rows.
                                if (_areaActual > 0) CargarMesas(_areaActual);
                            }
                            catch (Exception ex) { LicenciaLog.Excepcion("refrescando reservas", ex); }
                        }));
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Reads the logo file name from the first EMPRESA row and looks for it under img in the
        /// application folder. If the name is blank or the file is missing it uses the default logo
        /// file, and if that is also missing it returns and leaves the XAML images as they are.
        /// </summary>
        private void CargarLogo()
        {
            try
            {
                string nombre = "";
                DataTable dt = cnnfb.LoadTable("Select FIRST 1 LOGO_NOM from EMPRESA");
                if (dt != null && dt.Rows.Count > 0) nombre = Convert.ToString(dt.Rows[0]["LOGO_NOM"]);
                string ruta = ParametersClass.pathapp + "\\img\\" + nombre;
                // Example: LOGO_NOM "casa.png" with no such file in img falls back to
                // logo01.fw.png.
                if (string.IsNullOrWhiteSpace(nombre) || !File.Exists(ruta))
                    ruta = ParametersClass.pathapp + "\\img\\logo01.fw.png";
                if (!File.Exists(ruta)) return;
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(ruta);
                // OnLoad reads the whole image at EndInit, so the bitmap does not depend on the
                // file afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // One bitmap is shared by the header and both background seals.
                imgLogo.Source = bmp;      // cabecera
                selloDark.ImageSource = bmp;   // sello de fondo de la sala
                selloLight.ImageSource = bmp;  // sello de fondo del panel derecho
                // Detrás del logo la tarjeta queda en blanco.
                brdLogo.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            catch (Exception ex) { LicenciaLog.Excepcion("cargando logo de empresa", ex); }
        }

        /// <summary>
        /// Besides the clock, each 20-second tick checks again for a pending update; that check
        /// returns at once once the button is already visible.
        /// </summary>
        private void Reloj_Tick(object sender, EventArgs e)
        {
            DateTime n = DateTime.Now;
            lblHora.Text = n.ToString("HH:mm");
            // The es-ES culture gives Spanish day and month names whatever the culture of the
            // system.
            lblFecha.Text = n.ToString("ddd, d MMM", new System.Globalization.CultureInfo("es-ES"));
            MostrarActualizacionSiLaHay();
        }

        // ------------------------------ Modo + zonas ------------------------------

        /// <summary>Una pastilla por cada área activa, icono incluido.</summary>
        private void CargarZonas()
        {
            // Rebuilds one pill per enabled area. The first pill is checked, and the tables of
            // that first area are loaded.
            pnlPisos.Children.Clear();
            _areas = cnnfb.LoadTable("Select * from area_mesas where ENABLED=1 order by AREA_NAME");
            bool primera = true;
            foreach (DataRow r in _areas.Rows)
            {
                int areaId = Convert.ToInt32(r["ID"]);
                RadioButton rb = new RadioButton { Style = (Style)FindResource("SegPill"),
                    GroupName = "piso", Content = ContenidoZona(Convert.ToString(r["AREA_NAME"])), Tag = areaId, IsChecked = primera };
                // Tag holds the area ID as an int, set just above, so the cast back is direct.
                rb.Checked += (s, e) => CargarMesas((int)((RadioButton)s).Tag);
                pnlPisos.Children.Add(rb);
                primera = false;
            }
            // With no enabled areas the table panel is emptied, while the count label and
            // _areaActual keep their previous values.
            if (_areas.Rows.Count > 0) CargarMesas(Convert.ToInt32(_areas.Rows[0]["ID"]));
            else pnlMesas.Children.Clear();
        }

        // ------------------------ Plano de mesas ------------------------

        private static string Euros(decimal importe)
        {
            // Example: 1234.5 gives "1.234,50 €" because the es-ES culture is forced.
            return importe.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-ES")) + " €";
        }

        /// <summary>DBNull/null → 0. Los importes llegan a veces como null y Convert.ToDecimal los lanza.</summary>
        private static decimal ADecimal(object v)
        {
            // A null or DBNull value gives 0. Anything that cannot be converted also gives 0
            // instead of throwing, so one bad amount cannot stop the plan from painting.
            if (v == null || v == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return 0m; }
        }

        /// <summary>
        /// Pinta las mesas del área: ocupadas (con cobro parcial si lo hay), reservadas o libres,
        /// según las órdenes de mesa sin completar y las reservas de hoy.
        /// </summary>
        private void CargarMesas(int areaId)
        {
            // Any exception is logged and leaves the tiles added so far on screen.
            try
            {
                // Stored first, so refreshes triggered elsewhere reload this area even if the rest
                // of this method fails.
                _areaActual = areaId;
                pnlMesas.Children.Clear();
                // COBRADO: lo pagado ya de cada orden abierta.
                DataTable res = cnnfb.LoadTable("SELECT c.ORDER_NO, c.TABLE_ID MESA, c.TOTAL,"
                    + "        (select coalesce(sum(p.TOTAL),0) from VENTA_PAGOS p"
                    + "          where p.IDVENTA = c.ORDER_NO) COBRADO "
                    + "  from VENTA_CABECERA c" 
                    + "  where c.ORDER_COMPLETED=0 and c.ORDER_CANCELED=0 and c.ORDER_TYPE='2'");
                // Each table of the area is matched to an open order through
                // res.Select("MESA=id"); if several orders match, only the first one is used.
                DataTable dt = cnnfb.LoadTable("Select * from mesas where AREA_ID=" + areaId);
                int ocupadas = 0, reservadas = 0, libres = 0;
                foreach (DataRow row in dt.Rows)
                {
                    int id = Convert.ToInt32(row["ID"]);
                    string desc = Convert.ToString(row["DESCRIPCION"]);
                    // The OCUPADA column decides whether a table is occupied, not the presence of
                    // an order. An occupied table with no matching order shows "Orden #0" with
                    // zero amounts.
                    bool ocupada = Convert.ToString(row["OCUPADA"]) == "1";
                    DataRow[] orden = res.Select("MESA=" + id);
                    string orderNo = orden.Length > 0 ? Convert.ToString(orden[0]["ORDER_NO"]) : "0";

                    Border tile;
                    // Reservations are only looked up for free tables, so an occupied table never
                    // shows as reserved.
                    DataRow resv = ocupada ? null : ReservaDeMesa(id, desc);
                    if (ocupada)
                    {
                        decimal cobrado = orden.Length > 0 ? ADecimal(orden[0]["COBRADO"]) : 0m;
                        decimal pendiente = orden.Length > 0 ? ADecimal(orden[0]["TOTAL"]) : 0m;
                        // A tile is partial only when 0 < cobrado < total. Example: total 50 and
                        // paid 20 show "Saldo 30,00 €". Paid 0, or paid equal to or above the
                        // total, shows the plain in-service tile.
                        tile = cobrado > 0m && cobrado < pendiente
                            ? TileMesa(desc, 0, "parcial", "Saldo " + Euros(pendiente - cobrado), "Orden #" + orderNo)
                            : TileMesa(desc, 0, "busy", "", "Orden #" + orderNo);
                        ocupadas++;
                    }
                    else if (resv != null)
                    {
                        // HORA gives the time shown on the tile, and NOMBRE the name in its
                        // footer.
                        DateTime hora = Convert.ToDateTime(resv["HORA"]);
                        tile = TileMesa(desc, 0, "resv", hora.ToString("HH:mm"), Convert.ToString(resv["NOMBRE"]));
                        reservadas++;
                    }
                    else
                    {
                        tile = TileMesa(desc, 0, "free", "", "Toca para abrir una orden");
                        libres++;
                    }
                    // Each tile's click handler captures its own copies of this table's values.
                    int idc = id; bool oc = ocupada; string on = orderNo; string dc = desc;
                    tile.MouseLeftButtonUp += (s, e) => MesaClick(idc, dc, oc, on);
                    pnlMesas.Children.Add(tile);
                }
                // Example: "12 mesas · 3 ocupadas · 2 reservadas · 7 libres". The reserved part is
                // left out when it is zero.
                lblCnt.Text = dt.Rows.Count + " mesas · " + ocupadas + " ocupadas · "
                    + (reservadas > 0 ? reservadas + " reservadas · " : "") + libres + " libres";
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("cargando mesas", ex);
            }
        }

        /// <summary>
        /// The values come from when the tile was painted. The lease taken by ArriendoMesa.Pedir is
        /// held by the using block for the whole modal sale, and it is disposed only after
        /// AbrirVenta returns.
        /// </summary>
        private void MesaClick(int idMesa, string desc, bool ocupada, string orderNo)
        {
            try
            {
                using (ArriendoMesa sesion = ArriendoMesa.Pedir(cnnfb, idMesa))
                {
                    // If another session holds the table, its lock explanation is shown and the
                    // plan is repainted so the stale tile updates.
                    if (!sesion.Conseguido)
                    {
                        WdialogmessageNuevo.Aviso(sesion.Candado.Explicacion(null), "Mesa " + desc,
                            TipoMensaje.Advertencia, this, "Entendido", false);
                        CargarMesas(_areaActual);
                        return;
                    }
                    // Runs inside the using, so the table stays leased while the sale window is
                    // open.
                    AbrirVenta(idMesa, ocupada, orderNo);
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo la mesa", ex);
            }
        }

        /// <summary>
        /// Both sale windows are reached through dynamic because they are separate types chosen by
        /// a setting. Members are resolved at runtime, so a missing member only fails when it is
        /// reached, and that exception is caught in MesaClick.
        /// </summary>
        private void AbrirVenta(int idMesa, bool ocupada, string orderNo)
        {
            if (ocupada)
            {
                object posVenta = ParametersClass.UsarWinPOSNuevo ? (object)new WinPOSNuevo() : new WinPOS();
                dynamic pos = posVenta;
                // OpSave 2 reopens the existing order given by ID. This path does not check the
                // shift.
                pos.OpSave = 2;
                pos.paneladm01.Visibility = Visibility.Collapsed;
                // orderNo is "0" when the occupied table had no matching order, which gives ID 0.
                pos.ID = Convert.ToInt32(orderNo.Trim());
                pos.ShowDialog();
                CargarMesas(_areaActual);
                CargarKpisYGrafico();
            }
            else
            {
                // A new order needs a valid shift. If VerTurno returns false, the table is not
                // taken and no window opens.
                if (!VerTurno()) return;
                // The table is marked taken before the sale window opens.
                cnnfb.Tomar_Mesa(idMesa);
                object posVenta = ParametersClass.UsarWinPOSNuevo ? (object)new WinPOSNuevo() : new WinPOS();
                dynamic pos = posVenta;
                // A new table order starts with the current user as the person responsible, order
                // type 2, an anonymous customer with ID 0, no credit and no delivery charge, and
                // OpSave 1.
                pos.ResponID = ParametersClass.UserID;
                pos.TABLEID = idMesa;
                pos.ordertype = 2;
                pos.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
                pos.Acredito = 0;
                pos.CustPhone = "000";
                pos.lblcustomer.Text = "Cliente:ANONIMO";
                pos.CustName = "ANONIMO";
                pos.CUSTID = 0;
                pos.DeliveryCharge = 0;
                pos.OpSave = 1;
                pos.ShowDialog();
                // After the modal window closes, the plan and the KPIs are read again so payments
                // or a closed order show up.
                CargarMesas(_areaActual);
                CargarKpisYGrafico();
            }
        }

        // --------------------------- Tarjeta de mesa ---------------------------

        private Border TileMesa(string nombre, int pax, string estado, string total, string info)
        {
            // TileMesa picks the accent, badge and gradient colours, the caption and the icon from
            // the state string. Any unrecognised state falls to the free style. The same state
            // also decides whether the top-right time, the footer and the saldo are drawn.
            string border, bg1, ink, caption, icon, bg2, bgFin, borde;
            switch (estado)
            {
                case "busy":
                    border = "#5E93A4"; bg1 = "#E3EDF0"; ink = "#155A70"; caption = "EN SERVICIO";
                    icon = "utensils"; bg2 = "#FFFFFF"; bgFin = "#FBF9F3"; borde = "#E6E0D2"; break;
                case "pay":
                    border = "#C0872B"; bg1 = "#F7ECD6"; ink = "#9C6A17"; caption = "CUENTA PEDIDA";
                    icon = "bell"; bg2 = "#FFFDF7"; bgFin = "#FCF3E0"; borde = "#E9D4A6"; break;
                case "parcial":
                    border = "#B5651D"; bg1 = "#F6E3D2"; ink = "#8A4A12"; caption = "COBRO PARCIAL";
                    icon = "bell"; bg2 = "#FFFDF7"; bgFin = "#FBEEDF"; borde = "#E5C9A8"; break;
                case "resv":
                    border = "#3E7D96"; bg1 = "#E5EEF2"; ink = "#3E7D96"; caption = "RESERVADA";
                    icon = "calendar"; bg2 = "#FFFFFF"; bgFin = "#FBFCFD"; borde = "#C4DBE3"; break;
                default:       // libre
                    border = "#8CBE94"; bg1 = "#E7F0E6"; ink = "#4F8A5C"; caption = "LIBRE";
                    icon = "chair"; bg2 = "#FFFFFF"; bgFin = "#FBF9F3"; borde = "#E6E0D2"; break;
            }

            // Fixed 196×118 card, so the tiles flow in an even grid inside the plan panel.
            Border card = new Border
            {
                Width = 196, Height = 118, Margin = new Thickness(0, 0, 14, 14),
                Background = new LinearGradientBrush(C(bg2), C(bgFin), 90),
                BorderBrush = B(borde), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(15), Cursor = Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = C("#1C2A2E"), BlurRadius = 13, ShadowDepth = 2, Opacity = 0.16
                }
            };

            // The negative margin on the stripe below cancels this padding, so the 5 px state
            // stripe touches the card's left edge.
            Grid g = new Grid { Margin = new Thickness(15, 13, 15, 12) };
            // Borde izquierdo de 5 px del color del estado.
            g.Children.Add(new Border
            {
                Width = 5, HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(3), Margin = new Thickness(-15, -13, 0, -12),
                Background = B(border)
            });

            // A small left margin keeps the text clear of the stripe.
            StackPanel col = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };

            Grid fila = new Grid();
            fila.Children.Add(new TextBlock { Text = nombre, FontSize = 18, FontWeight = FontWeights.Bold,
                FontFamily = _serif, Foreground = B("#1C2A2E") });
            // For reservations, total carries the HH:mm time, shown to the right of the table
            // name.
            if (estado == "resv" && !string.IsNullOrEmpty(total))
                fila.Children.Add(new TextBlock { Text = total, FontSize = 13, FontWeight = FontWeights.Bold,
                    FontFamily = _num, Foreground = B("#3E7D96"),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            col.Children.Add(fila);

            // Rounded badge with the state icon and caption, both in the ink colour of that state.
            col.Children.Add(new Border
            {
                Background = B(bg1), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Ico(icon, B(ink), 12, 2),
                        new TextBlock { Text = caption, FontSize = 10.5, FontWeight = FontWeights.Bold,
                            Foreground = B(ink), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            });

            // Free tiles show only the hint text. Every other state builds a footer grid.
            if (estado == "free")
            {
                col.Children.Add(new TextBlock { Text = info, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    Foreground = B("#B6BCC0"), Margin = new Thickness(0, 12, 0, 0) });
            }
            else
            {
                Grid pie = new Grid { Margin = new Thickness(0, 12, 0, 0) };
                // The reserved footer shows a person icon with the guest name passed in info.
                if (estado == "resv")
                {
                    var ini = new StackPanel { Orientation = Orientation.Horizontal };
                    ini.Children.Add(Ico("person", B("#3E7D96"), 15, 1.7));
                    ini.Children.Add(new TextBlock { Text = info, FontSize = 15, FontWeight = FontWeights.Bold,
                        FontFamily = _serif, Foreground = B("#3E7D96"), Margin = new Thickness(5, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center });
                    pie.Children.Add(ini);
                }
                else
                {
                    pie.Children.Add(new TextBlock { Text = info, FontSize = 13, FontWeight = FontWeights.SemiBold,
                        Foreground = B("#6A787C"), VerticalAlignment = VerticalAlignment.Center });
                    // Solo en COBRO PARCIAL: el saldo pendiente a la derecha.
                    if (estado == "parcial" && !string.IsNullOrEmpty(total))
                    {
                        pie.Children.Add(new TextBlock { Text = total, FontSize = 12.5, FontWeight = FontWeights.Bold,
                            FontFamily = _num, Foreground = B("#8A4A12"),
                            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
                    }
                }
                // The party-size icon and number are drawn only when pax is above zero.
                if (pax > 0)
                {
                    var p = new StackPanel { Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                    p.Children.Add(Ico("people", B("#9AA6A8"), 13, 1.7));
                    p.Children.Add(new TextBlock { Text = pax.ToString(), FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = B("#9AA6A8"), Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                    pie.Children.Add(p);
                }
                col.Children.Add(pie);
            }

            g.Children.Add(col);
            card.Child = g;
            return card;
        }

        // ----------------------------- Reservas hoy (panel derecho) -----------------------------

        private void CargarReservasHoy()
        {
            // Reset to null first, so a failed query leaves no stale list behind: both the panel
            // and the table tiles then show no reservations.
            _reservasHoy = null;
            try
            {
                // yyyy-MM-dd text is compared with FECHA in the SQL; only rows not marked
                // cancelled are loaded.
                string hoy = DateTime.Today.ToString("yyyy-MM-dd");
                _reservasHoy = cnnfb.LoadTable("SELECT ID, AREA, AREA_NAME, NOMBRE, MESA, NRO_PER, HORA, NOTA, MOBIL, ESTADO "
                    + "FROM RESERVAS WHERE FECHA = '" + hoy + "' AND CANCELADA = 0 ORDER BY HORA");
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("cargando reservas de hoy", ex);
            }
            // Runs even after a failed query, so the panel shows its "no reservations" line
            // instead of old rows.
            MostrarProximasReservas();
        }

        /// <summary>Las próximas (hora &gt;= ahora − 30 min), hasta 4, asignadas o por asignar.</summary>
        private void MostrarProximasReservas()
        {
            // Rebuilds the panel from _reservasHoy, with no database access of its own.
            pnlReservas.Children.Clear();
            DateTime ahora = DateTime.Now;
            int pintadas = 0;
            if (_reservasHoy != null)
            {
                foreach (DataRow r in _reservasHoy.Rows)
                {
                    // A null HORA becomes DateTime.MinValue, which is always before the cutoff, so
                    // those rows are skipped.
                    DateTime hora = r["HORA"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["HORA"]);
                    // Example: at 21:00 the cutoff is 20:30; a reservation at 20:15 is skipped and
                    // one at 20:45 is shown.
                    if (hora < ahora.AddMinutes(-30)) continue;
                    string nombre = Convert.ToString(r["NOMBRE"]);
                    int pax = r["NRO_PER"] == DBNull.Value ? 0 : Convert.ToInt32(r["NRO_PER"]);
                    string mesa = (r["MESA"] == DBNull.Value ? "" : Convert.ToString(r["MESA"])).Trim();
                    string nota = r["NOTA"] == DBNull.Value ? "" : Convert.ToString(r["NOTA"]);
                    string telefono = r["MOBIL"] == DBNull.Value ? "" : Convert.ToString(r["MOBIL"]);
                    // Zona: el nombre del área guardado con la reserva, si lo hay.
                    string zona = (r.Table.Columns.Contains("AREA_NAME") && r["AREA_NAME"] != DBNull.Value)
                        ? Convert.ToString(r["AREA_NAME"]) : "";

                    // A blank MESA or "0" counts as unassigned; the tag then reads "Asignar" in
                    // the unassigned colours.
                    bool asignada = mesa != "" && mesa != "0";
                    // Meta: icono + texto. Prioridad cumpleaños > teléfono del cliente > zona > nota libre.
                    string metaIcon, metaText;
                    // The note is lowercased before looking for "cumple", so any casing of the
                    // word marks a birthday.
                    if (!string.IsNullOrEmpty(nota) && nota.ToLowerInvariant().Contains("cumple"))
                    { metaIcon = "cake"; metaText = "Cumpleaños"; }
                    else if (!string.IsNullOrEmpty(telefono))
                    { metaIcon = "phone"; metaText = telefono; }
                    else if (!string.IsNullOrEmpty(zona))
                    { metaIcon = IconoZona(zona); metaText = zona; }
                    else if (!string.IsNullOrEmpty(nota))
                    { metaIcon = ""; metaText = nota; }
                    else { metaIcon = ""; metaText = ""; }
                    pnlReservas.Children.Add(ItemReserva(hora.ToString("HH:mm"), nombre, pax,
                        metaIcon, metaText, asignada ? mesa : "Asignar", asignada));
                    // Stops after four rows. Rows come ordered by HORA, so the four shown are the
                    // earliest ones at or after the cutoff.
                    if (++pintadas >= 4) break;
                }
            }
            // Nothing painted, whether from an empty list, a null table or every row being too
            // old, gives one grey placeholder line.
            if (pintadas == 0)
                pnlReservas.Children.Add(new TextBlock { Text = "Sin reservas próximas para hoy", FontSize = 12.5,
                    Foreground = new SolidColorBrush(C("#9AA1BC")), Margin = new Thickness(8, 12, 8, 12) });
        }

        /// <summary>La reserva de hoy (aún válida) de una mesa: la que comparte su nº o su nombre.</summary>
        private DataRow ReservaDeMesa(int id, string desc)
        {
            // MESA is compared, ignoring case, with both the table ID as text and its description.
            // Example: MESA "5" matches table ID 5, and "Terraza 2" matches a table of that
            // description. It returns the first row in hour order that is not older than 30
            // minutes.
            if (_reservasHoy == null) return null;
            DateTime ahora = DateTime.Now;
            foreach (DataRow r in _reservasHoy.Rows)
            {
                string mesa = (r["MESA"] == DBNull.Value ? "" : Convert.ToString(r["MESA"])).Trim();
                if (mesa == "") continue;
                if (!string.Equals(mesa, id.ToString(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(mesa, desc, StringComparison.OrdinalIgnoreCase)) continue;
                DateTime hora = r["HORA"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["HORA"]);
                if (hora >= ahora.AddMinutes(-30)) return r;
            }
            return null;
        }

        /// <summary>
        /// Assigned reservations use blue colours and unassigned ones amber, for the avatar, the
        /// tag and its border alike.
        /// </summary>
        private Border ItemReserva(string hora, string nombre, int pax, string metaIcon, string metaText, string tag, bool asignada)
        {
            string c1 = asignada ? "#3E7D96" : "#9C6A17";
            string bg1 = asignada ? "#E5EEF2" : "#F7ECD6";
            string bd = asignada ? "#C4DBE3" : "#E9D4A6";
            Border fila = new Border { Padding = new Thickness(4, 9, 2, 9), BorderBrush = B("#EFEADD"), BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid g = new Grid();
            // Four columns: a fixed 44 px for the time, auto for the avatar, star for name and
            // meta so long text trims, and auto for the tag.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel hh = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            hh.Children.Add(new TextBlock { Text = hora, FontSize = 16, FontWeight = FontWeights.Bold, FontFamily = _num,
                Foreground = B("#1C2A2E"), HorizontalAlignment = HorizontalAlignment.Center });
            hh.Children.Add(new TextBlock { Text = "HOY", FontSize = 9, FontWeight = FontWeights.Bold,
                Foreground = B("#9AA6A8"), HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetColumn(hh, 0);
            g.Children.Add(hh);

            // The avatar shows the first letter of the trimmed name, or "?" when the name is
            // blank.
            string inicial = string.IsNullOrWhiteSpace(nombre) ? "?" : nombre.Trim().Substring(0, 1).ToUpperInvariant();
            Border avatar = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = B(bg1), BorderBrush = B(bd), BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                Child = new TextBlock { Text = inicial, FontFamily = _serif, FontWeight = FontWeights.Bold,
                    FontSize = 15, Foreground = B(c1), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetColumn(avatar, 1);
            g.Children.Add(avatar);

            StackPanel nn = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
            nn.Children.Add(new TextBlock { Text = nombre, FontSize = 14, FontWeight = FontWeights.Bold, FontFamily = _serif,
                Foreground = B("#1C2A2E"), TextTrimming = TextTrimming.CharacterEllipsis });
            StackPanel meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            if (pax > 0)
            {
                var paxPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0) };
                paxPanel.Children.Add(Ico("people", B("#6A787C"), 13, 1.7));
                paxPanel.Children.Add(new TextBlock { Text = pax.ToString(), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = B("#6A787C"), Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                meta.Children.Add(paxPanel);
            }
            if (!string.IsNullOrEmpty(metaText))
            {
                // Birthday meta is drawn in amber; phone, zone and note meta are grey.
                bool esCumple = metaIcon == "cake";
                var m = new StackPanel { Orientation = Orientation.Horizontal };
                if (!string.IsNullOrEmpty(metaIcon)) m.Children.Add(Ico(metaIcon, B(esCumple ? "#9C6A17" : "#6A787C"), 13, 1.7));
                m.Children.Add(new TextBlock { Text = metaText, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = B(esCumple ? "#9C6A17" : "#6A787C"), Margin = new Thickness(string.IsNullOrEmpty(metaIcon) ? 0 : 3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                meta.Children.Add(m);
            }
            nn.Children.Add(meta);
            Grid.SetColumn(nn, 2);
            g.Children.Add(nn);

            Border etq = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Background = B(bg1), BorderBrush = B(bd), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = tag, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = B(c1) } };
            Grid.SetColumn(etq, 3);
            g.Children.Add(etq);

            fila.Child = g;
            return fila;
        }

        // Iconos del botón de turno: candado abierto ↔ cerrado.
        private const string IcoCandadoAbierto = "M6,11 L6,7 A6,6 0 0 1 17.5,5.5 M4.5,11 L19.5,11 L19.5,20.5 L4.5,20.5 Z M12,14.5 L12,17";
        /// <summary>
        /// ActualizarBotonTurno swaps between these two geometries to match the shift state.
        /// </summary>
        private const string IcoCandadoCerrado = "M6.5,11 L6.5,7.5 A5.5,5.5 0 0 1 17.5,7.5 L17.5,11 M4.5,11 L19.5,11 L19.5,20.5 L4.5,20.5 Z M12,14.5 L12,17";

        /// <summary>
        /// Estado del turno en el botón de arriba: «Abrir turno» o «Cerrar turno»
        /// (con número, empleado y hora del abierto). Muestra también la caja seleccionada.
        /// </summary>
        private void ActualizarBotonTurno()
        {
            // Looks for any shift without an end, in any caja, and reads only the first row. The
            // caja label is updated whether or not a shift is open.
            try
            {
                DataTable t = cnnfb.LoadTable(
                    "Select s.SHIFT_ID, s.SHIFT_START, e.NOMBRE from SHIFTS s " +
                    " left join VENDEDORES e on e.CODIGO = s.STARTED_BY where s.SHIFT_END IS NULL");
                if (t.Rows.Count > 0)
                {
                    lblTurno.Text = "Cerrar turno";
                    icoTurno.Data = Geometry.Parse(IcoCandadoCerrado);
                    // The left join can give DBNull for the name; its ToString is empty, and the
                    // name is then left out of the tooltip.
                    string nombre = t.Rows[0]["NOMBRE"] == null ? "" : t.Rows[0]["NOMBRE"].ToString().Trim();
                    string ini = "";
                    if (!Convert.IsDBNull(t.Rows[0]["SHIFT_START"]))
                        ini = " · abierto " + Convert.ToDateTime(t.Rows[0]["SHIFT_START"]).ToString("HH:mm");
                    // Example tooltip: "Turno 7 · abierto 09:15" when no employee name is found.
                    btnTurno.ToolTip = "Turno " + t.Rows[0]["SHIFT_ID"] + (nombre == "" ? "" : " · " + nombre) + ini;
                    // Reuses the start text: " · abierto 09:15" becomes "Turno abierto desde
                    // 09:15", and an empty start gives just "Turno abierto".
                    lblEstadoTurno.Text = "Turno abierto" + ini.Replace(" · abierto", " desde");
                    dotTurno.Fill = new SolidColorBrush(Color.FromRgb(95, 208, 122));
                }
                else
                {
                    lblTurno.Text = "Abrir turno";
                    icoTurno.Data = Geometry.Parse(IcoCandadoAbierto);
                    btnTurno.ToolTip = "No hay ningún turno abierto";
                    lblEstadoTurno.Text = "Sin turno abierto";
                    dotTurno.Fill = new SolidColorBrush(Color.FromRgb(232, 197, 114));
                }
                // Caja seleccionada: turnos, retiros y cierre son contables por caja.
                lblEstadoCaja.Text = string.IsNullOrWhiteSpace(ParametersClass.CajaID)
                    ? "Caja" : "Caja " + ParametersClass.CajaID;
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("actualizando el botón de turno", ex);
            }
        }

        // La leyenda del plano solo se muestra si la ventana mide 1360 px de ancho o más.
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The null check matters because SizeChanged can fire before the named element is
            // available.
            if (pnlLeyenda != null)
                pnlLeyenda.Visibility = ActualWidth >= 1360 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----------- KPIs + gráfico horizontal por tipo de orden (ventas de hoy) -----------

        /// <summary>
        /// KPI (ventas/órdenes/ticket/abiertas) + gráfico horizontal por tipo de orden del dia.
        /// Escala por el mayor.
        /// </summary>
        private void CargarKpisYGrafico()
        {
            // Also refreshes the shift button, so every KPI reload after a sale or a cash action
            // updates it too.
            try
            {
                ActualizarBotonTurno();
                // The date format comes from the parameters and is compared with CAST(ORDER_DATE
                // AS DATE); only completed, non-cancelled orders count.
                string hoy = DateTime.Today.ToString(ParametersClass.StrFormatDate2);
                // One row per order type name, with its summed total and count, biggest total
                // first. PintarBarras relies on that order.
                DataTable res = cnnfb.LoadTable(
                    "SELECT t.ORDERTYPE Tipo, SUM(o.TOTAL) Valor, COUNT(o.ORDER_NO) Nro " +
                    "FROM VENTA_CABECERA o INNER JOIN TIPOS_ORDENES t ON t.ORDERTYPEID = o.ORDER_TYPE " +
                    "WHERE CAST(o.ORDER_DATE AS DATE) = '" + hoy + "' AND o.ORDER_COMPLETED = 1 " +
                    "AND o.ORDER_CANCELED = 0 GROUP BY t.ORDERTYPE ORDER BY 2 DESC");

                // Totals come from adding the groups. Example: groups of 200 over 8 orders and 100
                // over 4 give 300 over 12, a ticket of 25,00. With zero orders the ticket shows 0.
                decimal total = 0; int nOrden = 0;
                foreach (DataRow r in res.Rows)
                {
                    total += r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]);
                    nOrden += r["Nro"] == DBNull.Value ? 0 : Convert.ToInt32(r["Nro"]);
                }
                // These labels use the current culture, unlike Euros, which forces es-ES.
                lblVentas.Text = total.ToString("N2") + " €";
                lblOrdenes.Text = nOrden.ToString();
                lblTicket.Text = (nOrden > 0 ? total / nOrden : 0m).ToString("N2") + " €";

                PintarBarras(res);

                // The open count covers every order type and date, not only today.
                DataTable abiertas = cnnfb.LoadTable("SELECT COUNT(*) N FROM VENTA_CABECERA WHERE ORDER_COMPLETED = 0 AND ORDER_CANCELED = 0");
                lblAbiertas.Text = abiertas.Rows.Count > 0 ? Convert.ToString(abiertas.Rows[0]["N"]) : "0";
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("cargando KPIs/gráfico", ex);
            }
        }

        /// <summary>
        /// Parses "#RRGGBB" strings; a malformed string throws from the converter.
        /// </summary>
        private static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        private static SolidColorBrush B(string hex) { return new SolidColorBrush(C(hex)); }

        /// <summary>Pone en mayúscula la primera letra ("desayuno" → "Desayuno").</summary>
        private static string Capitalizar(string s)
        {
            // Null or empty is returned unchanged. Otherwise the text is trimmed and lowercased
            // before the first letter is raised, so "DESAYUNO" gives "Desayuno".
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Trim().ToLowerInvariant();
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>Hasta dos iniciales del nombre ("Emilio" → "E", "Ana Paz" → "AP").</summary>
        private static string Iniciales(string nombre)
        {
            // Splits on spaces, dropping empty entries, and takes the first letter of the first
            // two words. A three-word name gives two letters, a single word gives one.
            if (string.IsNullOrWhiteSpace(nombre)) return "?";
            string[] partes = nombre.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string ini = partes[0].Substring(0, 1);
            if (partes.Length > 1) ini += partes[1].Substring(0, 1);
            return ini.ToUpperInvariant();
        }

        /// <summary>
        /// Draws one row per order type, with a track whose filled part is that type's share of the
        /// largest total, and an empty result shows a placeholder. The filled part is the first of
        /// two star columns weighted pct and 1 − pct.
        /// </summary>
        private void PintarBarras(DataTable res)
        {
            pnlBarras.Children.Clear();
            if (res == null || res.Rows.Count == 0)
            {
                pnlBarras.Children.Add(new TextBlock { Text = "Sin ventas todavía", FontSize = 12.5,
                    Foreground = B("#9AA6A8"), Margin = new Thickness(2, 6, 0, 6) });
                return;
            }
            decimal max = 0;
            foreach (DataRow r in res.Rows)
            {
                decimal v = r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]);
                if (v > max) max = v;
            }
            // With no positive totals the divisor becomes 1, avoiding division by zero; every bar
            // then gets the minimum width.
            if (max <= 0) max = 1;
            foreach (DataRow r in res.Rows)
            {
                decimal valor = r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]);
                double pct = (double)(valor / max);
                // The minimum share is 2 %. Example: totals 400, 100 and 5 give 1.0, 0.25 and
                // 0.0125, and the last one is raised to 0.02 so it stays visible.
                if (pct < 0.02) pct = 0.02;
                Grid fila = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock nom = new TextBlock { Text = Capitalizar(Convert.ToString(r["Tipo"])), FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold, Foreground = B("#3B4A4E"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(nom, 0);
                fila.Children.Add(nom);

                Border pista = new Border { Height = 9, CornerRadius = new CornerRadius(999), Background = B("#EDE7DA"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0), ClipToBounds = true };
                Grid rel = new Grid();
                rel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pct, GridUnitType.Star) });
                rel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - pct, GridUnitType.Star) });
                Border barra = new Border { CornerRadius = new CornerRadius(999),
                    Background = new LinearGradientBrush(C("#1B6A83"), C("#12556A"), 0) };
                Grid.SetColumn(barra, 0);
                rel.Children.Add(barra);
                pista.Child = rel;
                Grid.SetColumn(pista, 1);
                fila.Children.Add(pista);

                // N0 shows whole euros in the current culture, while the bar uses the exact value.
                TextBlock importe = new TextBlock { Text = valor.ToString("N0") + " €", FontSize = 13, FontWeight = FontWeights.Bold,
                    FontFamily = _num, Foreground = B("#1C2A2E"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(importe, 2);
                fila.Children.Add(importe);

                pnlBarras.Children.Add(fila);
            }
        }

        // ------------------------------ iconería ------------------------------

        private static readonly Dictionary<string, string> _geo = new Dictionary<string, string>
        {
            { "clock",    "M4,12 A8,8 0 1 1 20,12 A8,8 0 1 1 4,12 M12,8 L12,12 L15,14" },
            { "utensils", "M7.5,3 L7.5,8 M9.5,3 L9.5,8 M8.5,3 L8.5,21 M6.5,8 C6.5,9.5 7.4,10.5 8.5,10.5 C9.6,10.5 10.5,9.5 10.5,8 M15.5,3 C14.3,3 13.6,5.5 13.6,8 C13.6,10 14.4,10.8 15.5,10.8 L15.5,21" },
            { "bell",     "M6,16 L6,11 A6,6 0 0 1 18,11 L18,16 L19.5,18 L4.5,18 Z M10,21 A2,2 0 0 0 14,21" },
            { "calendar", "M6,5 L18,5 A2,2 0 0 1 20,7 L20,18 A2,2 0 0 1 18,20 L6,20 A2,2 0 0 1 4,18 L4,7 A2,2 0 0 1 6,5 Z M4,9 L20,9 M9,3 L9,7 M15,3 L15,7" },
            { "chair",    "M6,10 L6,5 A1,1 0 0 1 7,4 L17,4 A1,1 0 0 1 18,5 L18,10 M5,10 L19,10 L19,14 L5,14 Z M7,14 L7,20 M17,14 L17,20" },
            { "people",    "M6,8 A3,3 0 1 1 12,8 A3,3 0 1 1 6,8 M3.5,19 C3.5,16.2 6,14.5 9,14.5 C12,14.5 14.5,16.2 14.5,19 M16,6 A3,3 0 0 1 16,12 M20.5,19 C20.5,16.8 19.2,15.3 17.5,14.7" },
            { "person",   "M8.8,8 A3.2,3.2 0 1 1 15.2,8 A3.2,3.2 0 1 1 8.8,8 M5.5,20 C5.5,16.8 8.4,15 12,15 C15.6,15 18.5,16.8 18.5,20" },
            { "phone",    "M5,4 L8.5,4 L10.3,8.5 L8,9.9 A11,11 0 0 0 12.6,14.5 L14,12.2 L18,15.5 L18,19 A2,2 0 0 1 16,21 A15,15 0 0 1 3,6 A2,2 0 0 1 5,4 Z" },
            { "cake",     "M5,21 L19,21 M5,21 L5,15 A2,2 0 0 1 7,13 L17,13 A2,2 0 0 1 19,15 L19,21 M4,15 C5.4,15 5.4,16.4 6.8,16.4 C8.2,16.4 8.2,15 9.6,15 C11,15 11,16.4 12.4,16.4 C13.8,16.4 13.8,15 15.2,15 C16.6,15 16.6,16.4 18,16.4 M12,8 L12,6" },
            { "sofa",     "M5,11 L5,8 A2,2 0 0 1 7,6 L17,6 A2,2 0 0 1 19,8 L19,11 M3,12 A2,2 0 0 1 7,12 L7,15 L17,15 L17,12 A2,2 0 0 1 21,12 L21,17 L3,17 Z M6,17 L6,19 M18,17 L18,19" },
            { "coffee",   "M4,8 L17,8 L17,13 A4,4 0 0 1 13,17 L8,17 A4,4 0 0 1 4,13 Z M17,9 L19,9 A2,2 0 0 1 19,13 L17,13 M8,4 L8,5.5 M11,4 L11,5.5" },
            { "parasol",  "M12,3 L12,21 M4,11 A8,8 0 0 1 20,11 Z" },
        };

        /// <summary>
        /// An unknown key falls back to the clock path. Uniform stretch scales any path into the
        /// size × size square with rounded joins and caps.
        /// </summary>
        private System.Windows.Shapes.Path Ico(string key, Brush stroke, double size, double thick = 1.7)
        {
            string d;
            if (!_geo.TryGetValue(key, out d)) d = _geo["clock"];
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(d), Stroke = stroke, StrokeThickness = thick,
                Fill = null, StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stretch = System.Windows.Media.Stretch.Uniform, Width = size, Height = size,
                SnapsToDevicePixels = true, VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>El icono que mejor encaja con el nombre de la zona.</summary>
        private string IconoZona(string nombre)
        {
            // Checks run in order: terrace words win over bar words, so "Terraza bar" gives the
            // parasol. Any name containing "bar" gives the coffee icon, and everything else gives
            // the sofa.
            string s = (nombre ?? "").ToLowerInvariant();
            if (s.Contains("terraz") || s.Contains("jardin") || s.Contains("jardín") || s.Contains("exterior")) return "parasol";
            if (s.Contains("barra") || s.Contains("café") || s.Contains("cafe") || s.Contains("bar")) return "coffee";
            return "sofa";
        }

        /// <summary>Contenido de una pastilla de zona: icono + nombre.</summary>
        private StackPanel ContenidoZona(string nombre)
        {
            // The icon stroke is bound to the Foreground of the pill's RadioButton, which replaces
            // the grey brush given to Ico, so the icon follows the pill's style states such as
            // checked.
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = Ico(IconoZona(nombre), B("#6A787C"), 16, 1.8);
            icon.Margin = new Thickness(0, 0, 7, 0);
            // El color del icono acompaña al del texto (toma Foreground vía el estilo de la pastilla).
            icon.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(RadioButton) }
            });
            p.Children.Add(icon);
            p.Children.Add(new TextBlock { Text = nombre, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }


        /// <summary>
        /// Dirección de la API de reservas y clave del local. Se leen en cada arranque desde la
        /// configuración de la aplicación.
        /// </summary>
        private void CargarConfigReservas()
        {
            // Settings are read on every load. A blank reservations URL keeps the current
            // parameter value, while a blank API key becomes "" and turns off the sync in
            // SincronizarReservasAsync.
            try
            {
                string url = Properties.Settings.Default.URLReservas;
                if (!string.IsNullOrWhiteSpace(url)) ParametersClass.URLReservas = url.Trim();
                ParametersClass.ApiKeyReservas = (Properties.Settings.Default.ApiKeyReservas ?? "").Trim();
                ParametersClass.ReservasLocalId = Properties.Settings.Default.ReservasLocalId;
                // Panel: dirección y clave propias.
                ParametersClass.URLPanel = (Properties.Settings.Default.URLPanel ?? "").Trim();
                ParametersClass.ApiKeyPanel = (Properties.Settings.Default.ApiKeyPanel ?? "").Trim();
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("cargando config de reservas", ex);
            }
        }

        // ------------------ Modo de trabajo (Mesas | Delivery | Llevar | Recoger) ------------------

        /// <summary>Modos → tipos de orden: Delivery=2, Llevar=3, Recoger=6.</summary>
        private void Modo_Click(object sender, RoutedEventArgs e)
        {
            // Tag decides the mode; an unknown or missing tag does nothing. Delivery and Llevar
            // open their modal list, Recoger opens a sale at once, and then the Mesa pill is
            // checked again.
            RadioButton rb = sender as RadioButton;
            string tag = rb != null ? Convert.ToString(rb.Tag) : "";
            switch (tag)
            {
                case "Mesa":
                    CargarZonas();              // volver al plano de mesas
                    break;
                case "Delivery":
                    AbrirListaOrdenes(2);
                    VolverAMesa();
                    break;
                case "Llevar":
                    AbrirListaOrdenes(3);
                    VolverAMesa();
                    break;
                case "Recoger":
                    AbrirRecoger();             // orden de recoger en el acto
                    VolverAMesa();
                    break;
            }
        }

        private void VolverAMesa()
        {
            // rbMesa can be null when the named element is not available yet.
            if (rbMesa != null) rbMesa.IsChecked = true;
        }

        /// <summary>
        /// Órdenes (delivery=2 / llevar=3) en una ventana propia con la página de órdenes dentro.
        /// El evento de la página refresca el plano y los KPIs.
        /// </summary>
        private void AbrirListaOrdenes(int tipoOrden)
        {
            // Needs a valid shift. The page's update event repaints the current area and the KPIs
            // while the window is open, and the KPIs are read once more after the modal window
            // closes.
            try
            {
                if (!VerTurno()) return;
                POrdenes pord = new POrdenes { tipoOrden = tipoOrden };
                pord.EvActuOrdenes += () =>
                {
                    if (_areaActual > 0) CargarMesas(_areaActual);
                    CargarKpisYGrafico();
                };
                Frame marco = new Frame { Content = pord };
                Window ventana = new Window
                {
                    Title = "Órdenes", Content = marco,
                    WindowState = WindowState.Maximized, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Owner = this
                };
                ventana.ShowDialog();
                CargarKpisYGrafico();
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo lista de órdenes", ex);
            }
        }

        /// <summary>Recoger (tipo 6): una orden que no necesita mesa, abierta directamente.</summary>
        private void AbrirRecoger()
        {
            // Each sale window type gets its fields set in its own typed branch; only the two
            // shared controls go through dynamic. Order type 6 uses no table, so no lease is taken
            // and no table is marked.
            try
            {
                if (!VerTurno()) return;
                object posVenta;
                if (!ParametersClass.UsarWinPOSNuevo)
                {
                    var w = new WinPOS();
                    w.ResponID = ParametersClass.UserID;
                    w.ordertype = 6;
                    w.Acredito = 0;
                    w.CustPhone = "000";
                    w.CustName = "ANONIMO";
                    w.CUSTID = 0;
                    w.DeliveryCharge = 0;
                    w.OpSave = 1;
                    posVenta = w;
                }
                else
                {
                    var w = new WinPOSNuevo();
                    w.ResponID = ParametersClass.UserID;
                    w.ordertype = 6;
                    w.Acredito = 0;
                    w.CustPhone = "000";
                    w.CustName = "ANONIMO";
                    w.CUSTID = 0;
                    w.DeliveryCharge = 0;
                    w.OpSave = 1;
                    posVenta = w;
                }
                dynamic pos = posVenta;
                pos.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
                pos.lblcustomer.Text = "Cliente:ANONIMO";
                pos.ShowDialog();
                CargarKpisYGrafico();
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo recoger", ex);
            }
        }

        // ------------------------------ Cajón y turno ------------------------------

        /// <summary>Abre el cajón enviando la secuencia ESC p a la impresora de tickets.</summary>
        private void AbrirCajon()
        {
            // Copies the five bytes into CoTaskMem and sends them as raw data to the printer named
            // in prnReceipt, then frees the memory. Errors are only logged, so a failed send shows
            // nothing to the user.
            try
            {
                byte[] printBytes = new byte[] { 0x1b, 0x70, 0x00, 0x19, 0xFA };
                IntPtr unmanagedBytes = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(5);
                System.Runtime.InteropServices.Marshal.Copy(printBytes, 0, unmanagedBytes, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, unmanagedBytes, 5);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(unmanagedBytes);
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo el cajón", ex);
            }
        }

        /// <summary>
        /// Comprueba el turno: si no hay turno abierto se pide el efectivo (arqueo o fondo
        /// según el modo) y se abre el turno en la caja seleccionada; si lo hay de otro
        /// usuario, avisa y cierra la ventana.
        /// </summary>
        private bool VerTurno()
        {
            // An empty UserID skips every check and returns true.
            if (ParametersClass.UserID != "")
            {
                DataTable tblTurno = cnnfb.LoadTable("Select s.Shift_id, s.STARTED_BY, s.TIENDA, s.CAJA, " +
                    "e.NOMBRE from Shifts s " +
                    " left join VENDEDORES e on e.CODIGO=s.STARTED_BY where s.SHIFT_END IS NULL");
                // No shift without an end means the opening flow: notice, drawer, counting the
                // cash, then the shift is created.
                if (tblTurno.Rows.Count == 0)
                {
                    // Sin turno: aviso y a contar el efectivo.
                    WdialogmessageNuevo dlgMess = new WdialogmessageNuevo();
                    dlgMess.lblmessage.Text = "Abriendo Turno!!!";
                    dlgMess.btncancel.Visibility = Visibility.Hidden;
                    dlgMess.ShowDialog();
                    // The drawer opens before the cash count so the money can be counted.
                    AbrirCajon();

                    // Cleared first so the sheet only holds the cash of this new shift.
                    tblBillMone.Rows.Clear();
                    DataTable tblMoX;
                    // ArqueoHabilitado chooses between the cash-count window and the float window;
                    // both hand back a table of the same shape.
                    if (ParametersClass.ArqueoHabilitado)
                    {
                        var win = new WMoneBillNuevo();
                        win.ShowDialog();
                        tblMoX = win.tblBillMone;
                    }
                    else
                    {
                        WFondoCajaNuevo win = new WFondoCajaNuevo();
                        win.ShowDialog();
                        tblMoX = win.tblBillMone;
                    }
                    // No counted rows means no shift: a notice is shown and false is returned, so
                    // the caller stops.
                    if (tblMoX.Rows.Count == 0)
                    {
                        // Sin efectivo indicado no se abre el turno.
                        WdialogmessageNuevo faltaFondo = new WdialogmessageNuevo();
                        faltaFondo.lblmessage.Text = "Debe indicar el efectivo con el que abre la caja.";
                        faltaFondo.btncancel.Visibility = Visibility.Hidden;
                        faltaFondo.ShowDialog();
                        return false;
                    }
                    decimal fondoApertura = ArqueoCaja.FondoApertura(tblMoX, "Cant", "Monto");
                    if (ParametersClass.FondoFijo > 0m)
                    {
                        // The check runs only when FondoFijo is above zero. Example: fixed float
                        // 150 and 140 counted gives "Faltan 10,00 €"; the shift still opens with
                        // 140.
                        decimal desv = fondoApertura - ParametersClass.FondoFijo;
                        if (desv != 0m)
                            WdialogmessageNuevo.Aviso((desv < 0m ? "Faltan " : "Sobran ")
                                + Math.Abs(desv).ToString("#,#0.00") + " € respecto al fondo fijo de "
                                + ParametersClass.FondoFijo.ToString("#,#0.00")
                                + " €. Se abre la caja con lo contado; avise al encargado.",
                                "El fondo no cuadra", TipoMensaje.Advertencia, this);
                    }

                    // A returned ID of 0 means the shift was not created and the caller stops.
                    // Otherwise NbShift holds the new ID.
                    int shiftId = cnnfb.Abrir_Turno(DateTime.Now, ParametersClass.UserID, ParametersClass.WorkSTID,
                        ParametersClass.CajaID, tblMoX);
                    if (shiftId == 0) return false;
                    ParametersClass.NbShift = shiftId;

                    // El efectivo de apertura se queda en la hoja para el cierre.
                    for (int i = 0; i <= tblMoX.Rows.Count - 1; i++)
                    {
                        // Rows are copied by position, so tblMoX must keep Cant before Monto,
                        // matching tblBillMone.
                        DataRow r = tblBillMone.NewRow();
                        r.ItemArray = tblMoX.Rows[i].ItemArray;
                        tblBillMone.Rows.Add(r);
                    }
                    return true;
                }
                else
                {
                    // Turno abierto: solo entra el cajero que lo abrió.
                    if (ParametersClass.UserID != tblTurno.Rows[0]["STARTED_BY"].ToString())
                    {
                        // A shift opened by someone else blocks this user: the message is shown
                        // and the main window itself closes with swCerrar still false.
                        WdialogmessageNuevo dlgMess = new WdialogmessageNuevo();
                        dlgMess.lblmessage.Text = "El usuario del Turno Abierto :" + tblTurno.Rows[0]["NOMBRE"].ToString() + "\r no coincide con el Ingresado!!!";
                        dlgMess.btncancel.Visibility = Visibility.Hidden;
                        dlgMess.ShowDialog();
                        Close();
                        return false;
                    }
                    // Column 0 is SHIFT_ID from the query, kept as the shift in use.
                    ParametersClass.NbShift = Convert.ToInt32(tblTurno.Rows[0][0]);
                }
            }
            // Reached when UserID is empty or the open shift belongs to this user.
            return true;
        }

        /// <summary>Reservas: la página de reservas en su ventana propia.</summary>
        private void Reservas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reservations need no shift; the page opens in its own maximized modal window.
                Frame marco = new Frame { Content = new PReservas() };
                Window ventana = new Window
                {
                    Title = "Reservas", Content = marco,
                    WindowState = WindowState.Maximized,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Owner = this
                };
                ventana.ShowDialog();
                // CargarZonas selects the first zone again, not the one shown before.
                CargarZonas(); // las reservas pueden haber cambiado mesas ocupadas
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo reservas", ex);
            }
        }

        // --------------------- Actualizar el TPV pulsando un botón ---------------------

        /// <summary>
        /// Muestra el botón de actualizar si hay una versión nueva pendiente. Si el botón ya
        /// está a la vista no vuelve a mirar.
        /// </summary>
        private void MostrarActualizacionSiLaHay()
        {
            try
            {
                // Once the button is visible nothing more is checked, so the 20-second ticks cost
                // nothing after that.
                if (btnActualizarAhora.Visibility == Visibility.Visible) return;
                string version, notas;
                if (!ActualizacionPendiente.Hay(out version, out notas)) return;
                string instalada = ActualizacionPendiente.VersionInstalada();
                // The button is held back only when both versions are known and the pending one is
                // not greater; an unknown version still shows it.
                if (version.Length > 0 && instalada.Length > 0 && !ActualizacionPendiente.EsMayor(version, instalada)) return;

                _versionPendiente = version;
                // With no version text the caption is just "Actualizar".
                lblActualizarAhora.Text = version.Length > 0 ? "Actualizar a " + version : "Actualizar";
                btnActualizarAhora.Visibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                ActuLog.Excepcion("mirando si hay actualizacion pendiente", e);
            }
        }

        /// <summary>Versión pendiente que se instala al pulsar el botón.</summary>
        private string _versionPendiente;

        /// <summary>
        /// Cuentas que siguen abiertas. Devuelve −1 si no se puede leer: entonces el aviso no
        /// sale — «Hay −1 cuentas abiertas» asustaría sin motivo.
        /// </summary>
        private int CuentasAbiertas()
        {
            // Counts orders not completed and not cancelled, of every type. A missing row or a
            // failed query gives -1.
            try
            {
                DataTable t = cnnfb.LoadTable(
                    "select count(*) N from VENTA_CABECERA " +
                    " where ORDER_COMPLETED = 0 and ORDER_CANCELED = 0");
                if (t == null || t.Rows.Count == 0) return -1;
                return Convert.ToInt32(t.Rows[0]["N"]);
            }
            catch (Exception e)
            {
                ActuLog.Excepcion("contando cuentas abiertas antes de actualizar", e);
                return -1;
            }
        }

        /// <summary>
        /// Pide confirmación (avisando de las cuentas abiertas sin cobrar) y lanza la
        /// actualización, que cierra y vuelve a abrir el TPV.
        /// </summary>
        private void btnActualizarAhora_Click(object sender, RoutedEventArgs e)
        {
            // A count of -1 adds no warning line; 1 and more get the singular or plural text.
            int abiertas = CuentasAbiertas();
            string mensaje =
                "El TPV SE VA A CERRAR y volverá a abrirse solo cuando termine (unos segundos)." + Environment.NewLine
                + Environment.NewLine + "Se instalará la versión " + (_versionPendiente ?? "nueva") + "." + Environment.NewLine
                + Environment.NewLine;

            if (abiertas > 0)
            {
                mensaje += abiertas == 1
                    ? "⚠ Hay 1 CUENTA ABIERTA sin cobrar. Si alguien está esperando, mejor ahora no."
                    : "⚠ Hay " + abiertas + " CUENTAS ABIERTAS sin cobrar. Si alguien está esperando, mejor ahora no.";
                mensaje += Environment.NewLine + Environment.NewLine;
            }
            mensaje += "Una comanda a medias SIN GRABAR se perdería." + Environment.NewLine + Environment.NewLine
                + "Si prefiere no hacerlo ahora, se instalará sola después del Cierre de Día.";

            bool ok = WdialogmessageNuevo.Confirmar(mensaje, "Actualizar ahora", this,
                TipoMensaje.Advertencia, "ACTUALIZAR", "AHORA NO");
            // "AHORA NO" leaves everything unchanged; the text tells the user the update installs
            // itself after the day close.
            if (!ok) return;

            // Disabled before Aplicar so a second press cannot start a second update; the log
            // records the version and the count, with "?" for unknown.
            btnActualizarAhora.IsEnabled = false;
            ActuLog.Escribir("actualizacion pedida a mano desde la pantalla principal ("
                + (_versionPendiente ?? "?") + "), con " + (abiertas < 0 ? "?" : abiertas.ToString()) + " cuentas abiertas");
            ActualizadorApp.Aplicar(_versionPendiente);
        }

        /// <summary>Administración, solo con permiso de entrada.</summary>
        private void btnAdmin_Click(object sender, RoutedEventArgs e)
        {
            // Without ADMIN_ENTRAR a notice is shown and the admin window never opens.
            if (!ParametersClass.TienePermiso("ADMIN_ENTRAR"))
            {
                WdialogmessageNuevo.Aviso("Solo un encargado puede entrar en Administración.",
                    "Acceso restringido", TipoMensaje.Advertencia, this);
                return;
            }
            try
            {
                new WAdmin().ShowDialog();
                // Rooms may have changed, so the zone pills are rebuilt and the first zone is
                // shown.
                CargarZonas(); // el admin puede haber cambiado las salas
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo admin", ex);
            }
        }

        // ------- Caja: apertura sin venta, retiradas e ingresos (con patada de cajón) -------

        private void btnAbrirCaja_Click(object sender, RoutedEventArgs e)
        {
            // Opens the drawer with no shift or permission check and writes no movement.
            AbrirCajon();
        }

        /// <summary>Comprueba el permiso; si falta, avisa con el diálogo del propio TPV.</summary>
        private bool ExigirPermiso(string permiso, string queHacer)
        {
            // Returns true when the user has the permission; otherwise it shows a notice naming
            // the action and returns false.
            if (ParametersClass.TienePermiso(permiso)) return true;
            WdialogmessageNuevo.Aviso("Su usuario no tiene permiso para " + queHacer + ".",
                "Acceso restringido", TipoMensaje.Advertencia, this);
            return false;
        }

        private void btnRetiro_Click(object sender, RoutedEventArgs e)
        {
            // Order: permission, then a valid shift, then the drawer, then the dialog with type 1
            // for a withdrawal. The shift button is refreshed after the dialog closes.
            if (!ExigirPermiso("CAJA_MOVIMIENTOS", "retirar dinero de la caja")) return;
            if (!VerTurno()) return;
            AbrirCajon();
            WtranscajaNuevo dlg = new WtranscajaNuevo { Tipo = 1, op = 1 }; // 1=retiro
            dlg.ShowDialog();
            ActualizarBotonTurno();
        }

        private void btnIngreso_Click(object sender, RoutedEventArgs e)
        {
            // Same chain as the withdrawal, with type 2 for a deposit.
            if (!ExigirPermiso("CAJA_MOVIMIENTOS", "hacer ingresos en la caja")) return;
            if (!VerTurno()) return;
            AbrirCajon();
            WtranscajaNuevo dlg = new WtranscajaNuevo { Tipo = 2, op = 1 }; // 2=ingreso
            dlg.ShowDialog();
            ActualizarBotonTurno();
        }

        /// <summary>True si el turno abierto lo abrió el usuario actual.</summary>
        private bool AbrioElTurnoAbierto()
        {
            // Compares, trimmed, the starter of the first open shift with the current user. No
            // open shift, or a failed query, gives false.
            try
            {
                DataTable t = cnnfb.LoadTable("Select STARTED_BY from SHIFTS " +
                    "where SHIFT_END is null");
                if (t == null || t.Rows.Count == 0) return false;
                return t.Rows[0][0].ToString().Trim() == (ParametersClass.UserID ?? "").Trim();
            }
            catch (Exception) { return false; }
        }

        /// <summary>Hay algún turno abierto —en cualquier caja— según la BD (no la variable).</summary>
        private bool HayTurnoAbierto()
        {
            // Reads the database rather than NbShift. A failed query gives false, which sends the
            // shift button down the opening path.
            try
            {
                DataTable t = cnnfb.LoadTable("Select SHIFT_ID from SHIFTS where SHIFT_END is null");
                return t != null && t.Rows.Count > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Opening or closing is decided before VerTurno because VerTurno itself opens a shift when
        /// there is none. With no shift, this click only opens one. With a shift open, VerTurno
        /// also confirms it belongs to this user before the closing window appears.
        /// </summary>
        private void btnTurno_Click(object sender, RoutedEventArgs e)
        {
            // Permiso antes de contar el efectivo. Cerrar el turno lo puede hacer quien lo
            // abrió aunque no tenga CAJA_CERRAR.
            bool cerrar = HayTurnoAbierto();
            if (cerrar)
            {
                // Closing is allowed with CAJA_CERRAR or, without it, to the user who opened the
                // shift.
                if (!ParametersClass.TienePermiso("CAJA_CERRAR") && !AbrioElTurnoAbierto())
                {
                    WdialogmessageNuevo.Aviso("Su usuario no tiene permiso para cerrar la caja.",
                        "Acceso restringido", TipoMensaje.Advertencia, this);
                    return;
                }
            }
            else if (!ParametersClass.TienePermiso("CAJA_ABRIR"))
            {
                WdialogmessageNuevo.Aviso("Su usuario no tiene permiso para abrir la caja.",
                    "Acceso restringido", TipoMensaje.Advertencia, this);
                return;
            }

            // A failed check or a cancelled opening only refreshes the button.
            if (!VerTurno())
            {
                ActualizarBotonTurno();
                return;
            }
            if (!cerrar)
            {
                ActualizarBotonTurno();
                return;
            }
            WcloseshiftNuevo dlg = new WcloseshiftNuevo();
            dlg.ShowDialog();
            // A confirmed close sets swCerrar and closes the main window; a cancelled close only
            // refreshes the button.
            if (dlg.swShiftClose)
            {
                // Turno cerrado: se cierra el TPV.
                swCerrar = true;
                Close();
            }
            else
            {
                ActualizarBotonTurno();
            }
        }

        /// <summary>Estadísticas en su propia ventana.</summary>
        private void btnEstadisticas_Click(object sender, RoutedEventArgs e)
        {
            // Opens with no permission check and refreshes nothing afterwards.
            new WEstadistica().ShowDialog();
        }

        /// <summary>El bloque de empresa/versión abre el diálogo de activación de licencia.</summary>
        private void Licencia_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the licence dialog with op 2; errors are only logged.
                WActivarLic dlg = new WActivarLic { op = 2 };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("abriendo licencia", ex);
            }
        }

        private void btnSalir_Click(object sender, RoutedEventArgs e)
        {
            // The exit is logged before swCerrar is set, so Window_Closed logs it as true.
            SalidaLog.Paso("WPrinNuevo: boton Salir");
            swCerrar = true;
            this.Close();
        }
    }
}
