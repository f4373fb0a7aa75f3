/*
 * Runs the employee picker that opens the point-of-sale, and the startup work around it. Active
 * employees from VENDEDORES become a paged grid of buttons. In op 1, a tap logs the employee in,
 * directly or after a PIN, opens the main window modally, and either ends the app or returns here.
 * In op 2, a tap raises SelectEmple and closes. On Loaded the window runs first-run demo setup, an
 * optional database script, the employee query and a parameter read, then starts one background
 * version check per app run, which may start the download thread. The PIN pad also drives a
 * change-PIN state machine that shares a static attempt limiter with the login.
 */
using System;
using System.Data;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Input;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WEmple2.xaml
    /// </summary>
    public partial class WEmple2 : Window
    {
        /// <summary>
        /// Database helper for the whole window: logo and employee queries, parameters, the
        /// first-run EMPRESA updates, the install script, PIN checks and PIN changes.
        /// </summary>
        SQLClassFB sqlaccfb;
        /// <summary>
        /// A second helper instance; in the code shown it is only used to decrypt the licence key
        /// file in verificarLicencia.
        /// </summary>
        SQLClassFB clscifrar;
        /// <summary>
        /// Licence API object used by verificarLicencia to load the licence configuration and to
        /// run the remote tblicences queries.
        /// </summary>
        ClassAPI objApi;
        /// <summary>
        /// Holds the active employees loaded by CargarDatos, with columns NOMBRE and VENDEDOR (the
        /// alias of CODIGO), which both paging handlers read by row index. It starts as an empty
        /// table, so paging before a successful load shows nothing.
        /// </summary>
        private DataTable tbl;
        /// <summary>
        /// Index in tbl of the first row not yet placed in the grid; btnforward_Click starts the
        /// next page from it.
        /// </summary>
        private int posibtn;
        /// <summary>
        /// Set to the same value as posibtn after each page is drawn; btnback_Click derives the
        /// start of the previous page from it, assuming 28 buttons per page.
        /// </summary>
        private int posiback;
        /// <summary>
        /// btn_Click branches on this value. RevisarDemo only acts when it is 1, and btnClose_Click
        /// closes just this window when it is 2 instead of ending the application.
        /// </summary>
        public int op = 1; //login 2 camarero propina

        //Variables actu
        private Thread trDescargarActu;

        // La comprobación de actualización se hace una sola vez por ciclo de la aplicación.
        private static bool _actualizacionRevisada;

        /// <summary>
        /// Raised in op 2 with the employee's "code,name" text in DialogEventArgs.Text. It is
        /// invoked without a null check, so a caller using op 2 subscribes before the user can tap
        /// a button.
        /// </summary>
        public event DialogEventHandler SelectEmple;

        /// <summary>
        /// Iconos sin bitmap: persona y pajarita.
        /// </summary>
        const string _persona = "M8.7,7.5 A3.3,3.3 0 1 1 15.3,7.5 A3.3,3.3 0 1 1 8.7,7.5 Z M5,20.5 C5,15.7 8.2,13 12,13 C15.8,13 19,15.7 19,20.5 Z";
        const string _pajarita = "M12,14 L9.2,12.7 L9.2,15.3 Z M12,14 L14.8,12.7 L14.8,15.3 Z M11.3,13.2 L12.7,13.2 L12.7,14.8 L11.3,14.8 Z";

        /// <summary>
        /// Estado del cambio de PIN desde la pantalla de login.
        /// </summary>
        enum PasoCambio { Ninguno, Actual, Nuevo, Repetir }
        /// <summary>
        /// When this is not Ninguno, the green key (btnimgreso_Click) advances the PIN change
        /// instead of logging in. The order is Actual, then Nuevo, then Repetir, then back to
        /// Ninguno on success; a mismatch at Repetir goes back to Nuevo.
        /// </summary>
        PasoCambio _pasoCambio = PasoCambio.Ninguno;
        /// <summary>
        /// The verified current PIN is kept so ReglasPin.Motivo can compare the new PIN with it.
        /// The new PIN in the next field is kept until the repeat step compares it with the second
        /// entry.
        /// </summary>
        string _pinActualTecleado = "";
        string _pinNuevoTecleado = "";

        /// <summary>
        /// Retardo entre intentos fallidos del PIN, al entrar y al cambiarlo.
        /// </summary>
        static readonly LimitadorIntentos _limitadorPin = new LimitadorIntentos();

        /// <summary>
        /// Builds the helpers and prepares the download thread without starting it. revisarVersion
        /// starts it only after a newer published version is found, so a Thread object that can be
        /// started once is started at most once here.
        /// </summary>
        public WEmple2()
        {
            InitializeComponent();
            tbl = new DataTable();
            sqlaccfb = new SQLClassFB();
            // Empties the button grid so that it holds only the buttons built by the paging
            // handlers.
            grdbuttons.Children.Clear();
            clscifrar = new SQLClassFB();
            objApi = new ClassAPI();
            trDescargarActu = new Thread(DescargarActu);
            // As a background thread, the download does not keep the process alive when the user
            // exits during it.
            trDescargarActu.IsBackground = true;
            op = 1;
            ArranqueLog.Paso("WEmple2 ctor: antes de CargarSello");
            // Runs in the constructor, so the logo is set before Loaded starts the slower startup
            // steps.
            CargarSello();
            ArranqueLog.Paso("WEmple2 ctor: despues de CargarSello");
        }

        /// <summary>
        /// Logo de la empresa: el configurado en sus datos, tomado de la carpeta img de la
        /// aplicación; si falta, el genérico. Si tampoco existe, el sello queda sin imagen.
        /// </summary>
        void CargarSello()
        {
            try
            {
                string nombre = "";
                // Firebird's FIRST 1 reads a single EMPRESA row; with no row or no table result
                // the name stays empty and the generic logo is used.
                DataTable emp = sqlaccfb.LoadTable("Select FIRST 1 LOGO_NOM from EMPRESA");
                if (emp != null && emp.Rows.Count > 0)
                    nombre = Convert.ToString(emp.Rows[0]["LOGO_NOM"]);

                string ruta = ParametersClass.pathapp + "\\img\\" + nombre;
                // A configured name whose file is not in the img folder falls back to
                // logo01.fw.png, the same as an empty name.
                if (string.IsNullOrWhiteSpace(nombre) || !File.Exists(ruta))
                    ruta = ParametersClass.pathapp + "\\img\\logo01.fw.png";
                // Without either file both logo brushes keep whatever the XAML gives them.
                if (!File.Exists(ruta))
                    return;

                BitmapImage sello = new BitmapImage();
                sello.BeginInit();
                sello.UriSource = new Uri(ruta);
                // OnLoad reads the whole file during EndInit and releases it, so the image file is
                // not kept locked while the window is open.
                sello.CacheOption = BitmapCacheOption.OnLoad;
                sello.EndInit();
                // The same bitmap feeds both the dark and the light brush, so both show one logo.
                selloDark.ImageSource = sello;
                selloLight.ImageSource = sello;
            }
            catch (Exception ex)
            {
                // A failure is only logged; the window keeps opening without the logo.
                LicenciaLog.Excepcion("cargando sello de empresa", ex);
            }
        }

        void CargarDatos()
        {
            string sql = "";
            try
            {
                // CODIGO is aliased as VENDEDOR because the paging code builds each button Tag
                // from that column. Only rows with Activo=1 are read, sorted by name so the pages
                // come out alphabetical.
                sql = " Select NOMBRE,CODIGO VENDEDOR,TELEFONO,DOMICILIO, DNICIF,EMAIL from VENDEDORES v   where Activo=1  Order By Nombre ";
                tbl = sqlaccfb.LoadTable(sql);
                if (tbl.Rows.Count == 0) { }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Cargar Empleados " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the grid with one page of employee buttons, starting at posibtn. Buttons go left
        /// to right across the columns, then down to the next row. When the last row is full, the
        /// loop stops at the first row that does not fit. For example, with 7 columns and 4 rows
        /// and posibtn 0, rows 0 to 27 are placed and i stops at 28. Loaded also calls this handler
        /// to draw the first page.
        /// </summary>
        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int cont = 0;
                // Nueva Fila
                int fila = 0;
                // The grid is only cleared when rows remain. On the last page the current buttons
                // stay, the loop does not run and posibtn keeps its value.
                if (posibtn < tbl.Rows.Count) grdbuttons.Children.Clear();

                int i = posibtn;
                for (; i <= tbl.Rows.Count - 1; i++)
                {
                    Button btn = new Button();
                    // The Tag carries "code,name"; btn_Click splits it on the comma to get the
                    // user id and the display name.
                    btn.Tag = tbl.Rows[i]["VENDEDOR"].ToString() + "," + tbl.Rows[i]["NOMBRE"].ToString();

                    DockPanel dock = new DockPanel();
                    Image img = new Image();
                    img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/imagenes/EmpFoto.fw.png", UriKind.Absolute));
                    img.Width = 55;

                    DockPanel.SetDock(img, Dock.Top);

                    TextBlock lbl = new TextBlock();
                    lbl.TextWrapping = TextWrapping.Wrap;
                    lbl.FontSize = 15;
                    lbl.Text = tbl.Rows[i]["NOMBRE"].ToString();
                    lbl.Foreground = System.Windows.Media.Brushes.Black;
                    lbl.TextAlignment = TextAlignment.Left;

                    dock.Children.Add(img);
                    dock.Children.Add(lbl);

                    btn.Margin = new Thickness(2);

                    // The look comes from the window's ItemButton style resource; if it is absent,
                    // the as-cast leaves the default style.
                    btn.Style = this.Resources["ItemButton"] as Style;
                    btn.Cursor = System.Windows.Input.Cursors.Hand;
                    btn.Click += btn_Click;

                    // The visible content is the icon-and-name panel from ContenidoEmpleado.
                    btn.Content = ContenidoEmpleado(tbl.Rows[i]["NOMBRE"].ToString());

                    // Incrememtar la columna hasta la última definida en la rejilla
                    if (cont <= grdbuttons.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btn, cont);
                        // Incrementar contador columnas
                        cont += 1;
                        Grid.SetRow(btn, fila);
                    }
                    else
                    {
                        // incremetar el contador de las filas hasta la última definida en la rejilla
                        if (fila < grdbuttons.RowDefinitions.Count - 1)
                        {
                            fila = fila + 1;
                        }
                        else
                        {
                            fila = 0;
                            break;
                        }
                        // Ir a la Primera columna
                        cont = 0;
                        Grid.SetColumn(btn, cont);
                        // Incrementar contador columnas
                        cont += 1;
                        Grid.SetRow(btn, fila);
                    }
                    grdbuttons.Children.Add(btn);
                }
                // Both indexes point at the first row not shown, which is the value btnback_Click
                // starts its previous-page arithmetic from.
                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                // Any error while building the page is shown in a message box, and the indexes
                // keep their previous values.
                System.Windows.MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a tap on an employee. In op 1 it sets the session user from the Tag, loads that
        /// user's role and then either shows the PIN pad or opens the main window at once. In op 2
        /// it hands the Tag text to SelectEmple and closes. Other op values do nothing.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            DialogEventArgs args = new DialogEventArgs();

            args.Text = btn.Tag.ToString();
            string[] splite = args.Text.Split(',');

            //Login
            switch (op)
            {
                case 1:
                    // UserID and UserName are global; btnimgreso_Click and AvanzarCambioPin later
                    // read UserID to check or change this user's PIN.
                    ParametersClass.UserID = splite[0];
                    ParametersClass.UserName = splite[1];
                    // The role data loaded here is cleared again by VolverASeleccionUsuario
                    // (Permisos, RolId, RolNombre) when control returns to this screen.
                    sqlaccfb.CargarRolUsuario(ParametersClass.UserID);
                    lblcate.Text = "Usuario: " + splite[1];

                    //Con PIN se pide antes de entrar; sin PIN se entra directamente.
                    if (ParametersClass.LogPin)
                    {
                        // Por si volvemos a esta pantalla tras una operación: no se arrastra.
                        _pasoCambio = PasoCambio.Ninguno;
                        // The typed PINs and the message are cleared together with the step, so a
                        // new user never sees another user's half-finished change.
                        _pinActualTecleado = "";
                        _pinNuevoTecleado = "";
                        lblMensajePin.Text = "";
                        // Showing the pad and hiding the grid is all that happens here; the PIN
                        // itself is checked when the green key is pressed.
                        gridPin.Visibility = Visibility.Visible;
                        grdbuttons.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        SalidaLog.Paso("login(directo): ocultando login y abriendo TPV");
                        // The login window is hidden, then ShowDialog blocks until the chosen main
                        // window closes. Its swCerrar flag then decides whether the app ends or
                        // this screen returns.
                        Hide();
                        bool cerrar2;

                        if (ParametersClass.UsarWPrinNuevo)
                        {
                            WPrinNuevo wPrinNuevo = new WPrinNuevo();
                            wPrinNuevo.ShowDialog();
                            cerrar2 = wPrinNuevo.swCerrar;
                        }
                        else
                        {
                            WPrin wPrin = new WPrin();
                            wPrin.ShowDialog();
                            cerrar2 = wPrin.swCerrar;
                        }
                        SalidaLog.Paso("login(directo): volvio del TPV, swCerrar=" + cerrar2);

                        if (cerrar2)
                        {
                            SalidaLog.Terminar("login(directo) swCerrar=true");
                        }
                        else
                        {
                            // The user picker comes back with the session data cleared, ready for
                            // the next employee.
                            VolverASeleccionUsuario();
                        }
                    }
                    break;
                case 2:
                    // The subscriber receives the same "code,name" text, and the window closes
                    // right after.
                    SelectEmple(sender, args);
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Acts as a cancel or as the previous-page key. With the PIN pad visible, it returns to
        /// the grid and drops any PIN entry or change in progress. Otherwise it redraws the grid
        /// from the start of the previous 28-button page.
        /// </summary>
        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            if (gridPin.Visibility == System.Windows.Visibility.Visible)
            {
                gridPin.Visibility = System.Windows.Visibility.Hidden;
                grdbuttons.Visibility = System.Windows.Visibility.Visible;
                txtpassword.Password = "";
                // Puts back the header text that was replaced by "Usuario: name" when the employee
                // was chosen.
                lblcate.Text = "USUARIO";
                _pasoCambio = PasoCambio.Ninguno;
                lblMensajePin.Text = "";
                return;
            }

            int cont = 0;
            // Nueva Fila
            int fila = 0;
            int num;
            // The page arithmetic uses integer division. With posiback 56 (rows 28 to 55 shown),
            // (55/28)-1 is 0, so the first page redraws from row 0. With posiback 40 (a short
            // second page of 28 to 39), (39/28)-1 is also 0. With posiback 28 (the first page
            // shown), the result is -28 and the method returns.
            num = ((posiback - 1) / 28) - 1;
            posiback = num * 28;
            // On the first page nothing is redrawn, but posiback is left negative. Further presses
            // keep it negative, because -29/28 truncates to -1, until btnforward_Click sets it
            // again.
            if (posiback < 0) return;
            grdbuttons.Children.Clear();

            int i = posiback;
            // The loop that follows places buttons in the same column-then-row order as
            // btnforward_Click and stops at the first row that does not fit.
            for (; i <= tbl.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                btn.Tag = tbl.Rows[i]["VENDEDOR"].ToString() + "," + tbl.Rows[i]["NOMBRE"].ToString();

                DockPanel dock = new DockPanel();
                Image img = new Image();
                img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/EmpFoto.fw.png", UriKind.Absolute));
                img.Width = 55;

                DockPanel.SetDock(img, Dock.Top);

                TextBlock lbl = new TextBlock();
                lbl.TextWrapping = TextWrapping.Wrap;
                lbl.FontSize = 15;
                lbl.Foreground = System.Windows.Media.Brushes.Black;
                lbl.Text = tbl.Rows[i]["NOMBRE"].ToString();
                lbl.TextAlignment = TextAlignment.Left;

                dock.Children.Add(img);
                dock.Children.Add(lbl);

                btn.Margin = new Thickness(2);

                btn.Style = this.Resources["ItemButton"] as Style;
                btn.Cursor = System.Windows.Input.Cursors.Hand;
                btn.Click += btn_Click;

                btn.Content = ContenidoEmpleado(tbl.Rows[i]["NOMBRE"].ToString());

                // Incrememtar la columna hasta la última definida en la rejilla
                if (cont <= grdbuttons.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btn, cont);
                    // Incrementar contador columnas
                    cont += 1;
                    Grid.SetRow(btn, fila);
                }
                else
                {
                    // incremetar el contador de las filas hasta la última definida en la rejilla
                    if (fila < grdbuttons.RowDefinitions.Count - 1)
                    {
                        fila = fila + 1;
                    }
                    else
                    {
                        fila = 0;
                        break;
                    }

                    // Ir a la Primera columna
                    cont = 0;
                    Grid.SetColumn(btn, cont);
                    // Incrementar contador columnas
                    cont += 1;
                    Grid.SetRow(btn, fila);
                }
                grdbuttons.Children.Add(btn);
            }

            // After going back, both indexes point past the redrawn page, so the next forward
            // press continues from there.
            posibtn = i;
            posiback = i;
        }

        /// <summary>
        /// Ejecuta el script de actualización de la base de datos si viene con la instalación.
        /// </summary>
        private void ActualizarBD()
        {
            try
            {
                ArranqueLog.Paso("ActualizarBD: empieza");
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Actu\\actubd.sql"))
                {
                    FileInfo fichero = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "Actu\\actubd.sql");
                    string script = fichero.OpenText().ReadToEnd();
                    // A failing script is logged, and startup carries on to load the employees.
                    if (!sqlaccfb.ExeSqlQuieto(script))
                        ArranqueLog.Paso("ActualizarBD: el script actubd.sql fallo (ver el registro de errores). Se continua.");
                    ArranqueLog.Paso("ActualizarBD: termina");
                }
            }
            catch (Exception ex)
            {
                // Only exceptions, such as an unreadable file, reach this dialog, which has just
                // an OK button.
                Wdialogmessage dlg = new Wdialogmessage();
                dlg.btncancel.Visibility = Visibility.Hidden;
                dlg.lblok.Text = "OK";
                dlg.lblmessage.Text = "Error: " + ex.Message;
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Counts whole days between the two dates, truncated, then adds 2. For example, from today
        /// at 10:00 to midnight five days later is 4.58 days, which becomes 4 + 2 = 6.
        /// verificarLicencia uses it for both the "expires in N days" text and its 10-day warning
        /// threshold.
        /// </summary>
        private int DiasEntreFechas(DateTime d1, DateTime d2)
        {
            TimeSpan diferencia = d2 - d1;
            int dias = (int)diferencia.TotalDays + 2;
            return dias;
        }

        /// <summary>
        /// Returns the physical address of the first interface, in the order
        /// GetAllNetworkInterfaces lists them, that gives a non-empty string, or an empty string if
        /// none does. PhysicalAddress.ToString writes the bytes as hex digits without separators.
        /// </summary>
        public string GetMACAddress()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            string mac = string.Empty;
            foreach (NetworkInterface adaptador in interfaces)
            {
                if (mac == string.Empty)
                    mac = adaptador.GetPhysicalAddress().ToString();
            }
            return mac;
        }

        /// <summary>
        /// Checks the local licence key file and, when it is missing or expired, asks the licence
        /// server what to do. A valid key returns true, possibly after an expiry warning. Paths
        /// that replace the key, wait for approval or refuse end or restart the process instead of
        /// returning normally.
        /// </summary>
        private bool verificarLicencia()
        {
            DateTime fechaDesde, fechaInicio;
            // fechaFin starts as now. If the key has no field 4, the expiry test is false and the
            // licence counts as valid, and DiasEntreFechas gives 0 + 2 = 2 days, which triggers
            // the expiry warning.
            DateTime fechaFin = DateTime.Now;
            string textoLic = string.Empty;
            string mac = string.Empty;
            string sql = "";
            string rutaKey;
            string[] campos = null;
            // Single quotes are doubled because this value is put inside a quoted SQL literal in
            // the tblicences queries.
            string macSql = (ParametersClass.Mac ?? "").Replace("'", "''");
            // The licence configuration is loaded before any CargarDatosPost call, since those
            // remote queries run through the same object.
            objApi.CargarConfigLicencia();
            // Keylicence.txt is looked up next to the running executable, not in the working
            // directory.
            rutaKey = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Keylicence.txt";
            string[] partes;
            DataTable tblLic;
            if (File.Exists(rutaKey))
            {
                DataRow[] filas;
                TextReader lector = new StreamReader(rutaKey, true);
                textoLic = lector.ReadToEnd();
                lector.Close();
                lector.Dispose();
                WActivarLic wActivar = new WActivarLic();
                textoLic = clscifrar.Decrypt(textoLic, "CLAVE_LICENCIA_PLACEHOLDER");
                // The decrypted key is a list of fields separated by ';'. Only positions 1
                // (machine address), 3 (start date), 4 (end date) and 6 (edition) are read; other
                // positions are ignored.
                campos = textoLic.Split(';');
                for (int i = 0; i <= campos.Length - 1; i++)
                {
                    switch (i)
                    {
                        case 1:
                            mac = GetMACAddress();
                            // The key is bound to one machine: field 1 must equal the first
                            // adapter address from GetMACAddress, or the check fails with false.
                            if (campos[i] != mac)
                            {
                                System.Windows.MessageBox.Show("La clave de la Licencia no puede ser aplicada a este equipo!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return false;
                            }
                            break;
                        case 3:
                            // Dates are expected as year/month/day separated by '/'; a different
                            // layout makes Convert or the DateTime constructor throw.
                            partes = campos[i].Split('/');
                            fechaInicio = new DateTime(Convert.ToInt32(partes[0]), Convert.ToInt32(partes[1]), Convert.ToInt32(partes[2]));
                            break;
                        case 4:
                            partes = campos[i].Split('/');
                            fechaFin = new DateTime(Convert.ToInt32(partes[0]), Convert.ToInt32(partes[1]), Convert.ToInt32(partes[2]));
                            // The end date is published globally so other screens can read the
                            // licence expiry.
                            ParametersClass.FechaFinLic = fechaFin;
                            break;
                        case 6:
                            // Only the exact text FULL marks a full licence; any other value sets
                            // demo mode.
                            if (campos[i] == "FULL")
                                ParametersClass.EsDemo = false;
                            else
                                ParametersClass.EsDemo = true;
                            break;
                    }
                }

                // Only the dates are compared, so a licence ending today still counts as valid for
                // the rest of the day.
                if (fechaFin.Date < DateTime.Now.Date)
                {
                    System.Windows.MessageBox.Show("Se necesita activar la licencia con la Clave !!!\rLa Licencia Expiro el :" + fechaFin.ToString("dd-MMM-yyyy"), "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    if (ParametersClass.EsDemo)
                        System.Windows.MessageBox.Show("El tiempo del Demo ha expirado!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    else
                        System.Windows.MessageBox.Show("El tiempo de la Licencia ha expirado!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                    // Looks for licences for this machine and company not marked 'N', earliest
                    // date_from first, so Rows[0] is the oldest candidate.
                    sql = "Select id ,  textkeys,active_lic from tblicences where active_lic<>'N' and  machine='" + macSql + "' and idcomp=" + ParametersClass.idcomp.ToString() + " order by date_from asc";
                    tblLic = objApi.CargarDatosPost(sql);
                    if (tblLic != null)
                    {
                        // A row with no key yet but active_lic 'S' means a request is waiting for
                        // approval, so the app closes until it is granted.
                        if (Convert.IsDBNull(tblLic.Rows[0]["textkeys"]) && tblLic.Rows[0]["active_lic"].ToString() == "S")
                        {
                            System.Windows.MessageBox.Show("Se envio una solicitud de licencia, se espera la autorizacion!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            Close();
                            Environment.Exit(0);
                            return false;
                        }
                        string nuevaKey = tblLic.Rows[0]["textkeys"].ToString();
                        rutaKey = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Keylicence.txt";
                        // The old key file is replaced with the key returned by the server. The
                        // restart then verifies the new key from scratch.
                        if (File.Exists(rutaKey)) File.Delete(rutaKey);
                        TextWriter escritor = new StreamWriter(rutaKey, true);
                        escritor.WriteLine(nuevaKey);
                        escritor.Close();
                        escritor.Dispose();
                        Close();
                        // Application.Restart starts a new instance, and Kill ends this one at
                        // once without running any shutdown code.
                        System.Windows.Forms.Application.Restart();
                        Process.GetCurrentProcess().Kill();
                        return false;
                    }
                    if (System.Windows.MessageBox.Show("Desea renovar la Licencia?", "Confirmacion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        WEnviarSoliLic_xaml wsoli = new WEnviarSoliLic_xaml();
                        wsoli.swsoliantes = true;
                        wsoli.FechaSoli = fechaFin.AddDays(1);
                        wsoli.ShowDialog();
                        if (wsoli.swsolicitada)
                            System.Windows.MessageBox.Show("Se envio una solicitud de licencia, se espera la autorizacion!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    // After the renewal offer, whether or not a request was sent, the expired
                    // instance is killed.
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    // Reaching this branch means the licence is valid today; LicenciaActiva is set
                    // before the near-expiry check.
                    ParametersClass.LicenciaActiva = true;
                    // Warns within 10 counted days. An end date 8 days and some hours away counts
                    // as 8 + 2 = 10, which warns; 9 and some hours counts as 11, which does not.
                    if (DiasEntreFechas(DateTime.Now, fechaFin) <= 10)
                    {
                        System.Windows.MessageBox.Show("La licencia Expirara en " + DiasEntreFechas(DateTime.Now, fechaFin).ToString() + " dias !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        sql = "Select id ,date_from,date_to, textkeys,active_lic from tblicences where active_lic<>'N' and  machine='" + macSql + "' and idcomp=" + ParametersClass.idcomp.ToString() + " order by date_from ";
                        tblLic = objApi.CargarDatosPost(sql);
                        if (tblLic != null)
                        {
                            // Ya hay una licencia posterior solicitada o activa
                            filas = tblLic.Select("active_lic='S'");
                            if (filas.Length != 0)
                            {
                                fechaDesde = Convert.ToDateTime(filas[0]["date_from"]);
                                if (fechaDesde.Date > fechaFin.Date) return true;
                            }
                            filas = tblLic.Select("active_lic='Y'");
                            for (int j = 0; j <= filas.Length - 1; j++)
                            {
                                fechaDesde = Convert.ToDateTime(filas[j]["date_from"]);
                                if (fechaDesde.Date > fechaFin.Date) return true;
                            }
                        }
                        // Without a later licence the user is offered a renewal request for the
                        // day after expiry; either answer still returns true.
                        if (System.Windows.MessageBox.Show("Desea renovar la Licencia?", "Confirmacion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            WEnviarSoliLic_xaml wsoli = new WEnviarSoliLic_xaml();
                            wsoli.swsoliantes = true;
                            wsoli.FechaSoli = fechaFin.AddDays(1);
                            wsoli.ShowDialog();
                        }
                        return true;
                    }
                }
            }
            else
            {
                // Without a key file, only the presence of a server row matters at first; a null
                // result means nothing is registered, and the user is offered a request.
                System.Windows.MessageBox.Show(" La Aplicacion no cuenta con Licencia Valida!!\r Necesita Activar la Licencia  !!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                sql = "Select id #  textkeys from tblicences where active_lic<>'N' and  machine='" + macSql + "' and idcomp=" + ParametersClass.idcomp.ToString();
                tblLic = objApi.CargarDatosPost(sql);
                WEnviarSoliLic_xaml wsoli;
                if (tblLic == null)
                {
                    if (System.Windows.MessageBox.Show("Desea soliciar la licencia ?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        // Declining the request ends the process at once.
                        Environment.Exit(0);
                        Close();
                        return false;
                    }
                    wsoli = new WEnviarSoliLic_xaml();
                    wsoli.ShowDialog();
                    if (!wsoli.swsolicitada)
                    {
                        Close();
                        Environment.Exit(0);
                        return false;
                    }
                }
                // Reads the registration again after any request was sent, to find out whether a
                // key is already attached or the request is still pending.
                sql = "Select id ,  textkeys,active_lic from tblicences where active_lic<>'N' and  machine='" + macSql + "' and idcomp=" + ParametersClass.idcomp.ToString();
                tblLic = objApi.CargarDatosPost(sql);
                if (Convert.IsDBNull(tblLic.Rows[0]["textkeys"]) && tblLic.Rows[0]["active_lic"].ToString() == "S")
                {
                    System.Windows.MessageBox.Show("Se envio una solicitud de licencia, se espera la autorizacion!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Close();
                    Environment.Exit(0);
                    return false;
                }
                // As in the expired path, the received key replaces Keylicence.txt, and the app
                // restarts to verify it.
                string keyRecibida = tblLic.Rows[0]["textkeys"].ToString();
                rutaKey = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Keylicence.txt";
                if (File.Exists(rutaKey)) File.Delete(rutaKey);
                TextWriter escritorKey = new StreamWriter(rutaKey, true);
                escritorKey.WriteLine(keyRecibida);
                escritorKey.Close();
                escritorKey.Dispose();
                Close();
                System.Windows.Forms.Application.Restart();
                System.Windows.Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>
        /// These three static fields are filled by LeerManifiesto on the check thread.
        /// revisarVersion then reads them on the UI thread and DescargarActu on the download
        /// thread, so all instances share one published version, file and hash.
        /// </summary>
        private static string _verPublicada = ""; // version que figura en el manifiesto
        private static string _ficheroPublicado = ""; // instalador que ofrece ese manifiesto
        private static string _shaPublicado = ""; // su SHA256, contra la descarga parcial o manipulada

        /// <summary>
        /// Comprueba en segundo plano si hay publicada una versión más nueva.
        /// </summary>
        private void RevisarActualizacion()
        {
            // Versión instalada en este equipo.
            ParametersClass.VersionTPV = ActualizacionPendiente.VersionInstalada();

            // El TPV sigue arrancando mientras se revisa la actualización.
            System.Threading.Thread revisarHilo = new System.Threading.Thread(() =>
            {
                // Everything in this lambda runs off the UI thread, so the window keeps starting
                // while the network is used. Exceptions are caught here because an unhandled
                // exception on a plain thread would end the process.
                try
                {
                    if (!sqlaccfb.CheckInternetConex())
                    {
                        ActuLog.Escribir("sin conexión: no se comprueba la versión");
                        return;
                    }
                    if (!DescargaActualizacion.LeerManifiesto(out _verPublicada, out _ficheroPublicado, out _shaPublicado))
                    {
                        ActuLog.Escribir("no se pudo leer la versión publicada");
                        return;
                    }
                    // revisarVersion updates the UI and starts the download thread, so it is
                    // marshalled to the window's dispatcher; Invoke makes the check thread wait
                    // until it returns.
                    this.Dispatcher.Invoke(() =>
                    {
                        try { revisarVersion(); }
                        catch (Exception refrescarEx) { ActuLog.Excepcion("revisando la versión", refrescarEx); }
                    });
                }
                catch (Exception ex) { ActuLog.Excepcion("comprobando actualización", ex); }
            });
            // A background thread does not hold the process open if the user quits during the
            // check.
            revisarHilo.IsBackground = true;
            revisarHilo.Start();
        }

        /// <summary>
        /// Descarga el instalador publicado, lo comprueba contra el SHA256 del manifiesto y lo
        /// deja pendiente para aplicarlo tras el próximo cierre de día.
        /// </summary>
        private void DescargarActu()
        {
            try
            {
                ActuLog.Escribir("descargando " + _ficheroPublicado + "...");
                System.Diagnostics.Stopwatch crono = System.Diagnostics.Stopwatch.StartNew();
                // Se descarga en el directorio de la aplicación.
                string dirInstalacion = AppDomain.CurrentDomain.BaseDirectory;
                if (DescargaActualizacion.Descargar(_ficheroPublicado, dirInstalacion))
                {
                    // The marker file written next stores three lines in this order: installer
                    // name, SHA256 and version.
                    string rutaConfirmado = Path.Combine(dirInstalacion, _ficheroPublicado);
                    string shaDescargado = DescargaActualizacion.Sha256(rutaConfirmado);
                    // The hashes are compared without regard to letter case, so upper- and
                    // lower-case hex digits of the same hash match.
                    if (!string.Equals(shaDescargado, _shaPublicado, StringComparison.OrdinalIgnoreCase))
                    {
                        ActuLog.Escribir("SHA256 NO COINCIDE con el manifiesto: se descarta la descarga. " +
                                         "esperado=" + _shaPublicado + " obtenido=" + shaDescargado);
                        // Errors on delete are ignored; the early return still keeps the marker
                        // from being written.
                        try { File.Delete(rutaConfirmado); } catch { }
                        return;
                    }
                    // Queda pendiente para aplicarse tras el cierre de día.
                    File.WriteAllText(Path.Combine(dirInstalacion, "actualizacion.pendiente"),
                                      _ficheroPublicado + "\n" + _shaPublicado + "\n" + _verPublicada);
                    crono.Stop();
                    ActuLog.Escribir("instalador listo y verificado (sha256 ok) en " +
                                     crono.Elapsed.TotalSeconds.ToString("N1") +
                                     "s. Se aplicará tras el próximo cierre de día.");

                    // Bandera de actualización lista y aviso en pantalla.
                    DorriTix.Properties.Settings.Default.swActu = true;
                    // Saving swActu lets a later start's revisarVersion see that this same version
                    // is already downloaded and skip downloading it again.
                    DorriTix.Properties.Settings.Default.Save();
                    ParametersClass.ActualizadorDes = true;
                    ParametersClass.ActualizarApp = true;
                    // A local copy is taken before the lambda runs, so the notice shows the
                    // version that was actually verified even if the static field changes.
                    string verBajada = _verPublicada;
                    // The notice touches window elements, so it is marshalled to the UI thread.
                    this.Dispatcher.Invoke(() => { MostrarAvisoActualizacion(verBajada); });
                }
                else
                {
                    // Descargar returning false only logs the time spent; no marker or flag is
                    // written, so nothing counts as pending.
                    crono.Stop();
                    ActuLog.Escribir("descarga incompleta tras " + crono.Elapsed.TotalSeconds.ToString("N1") +
                                     "s; se reanudará en el próximo arranque");
                }
            }
            catch (Exception ex)
            {
                ActuLog.Excepcion("descargando el instalador", ex);
            }
        }

        /// <summary>Aplica la actualización de la versión indicada.</summary>
        private void ActualizarDesdeHosting(string sVersion)
        {
            // Hands the version straight to ActualizadorApp.Aplicar.
            ActualizadorApp.Aplicar(sVersion);
        }

        /// <summary>Hace visible el aviso permanente de actualización lista</summary>
        private void MostrarAvisoActualizacion(string version)
        {
            try
            {
                // Returns quietly if any named element is missing, so the callers (Loaded,
                // revisarVersion and the download thread) never fail on the notice.
                if (pnlActuPendiente == null || runActuVersion == null || runActuTexto == null) return;
                // A null or empty version, for example from a marker without a version line, shows
                // the generic "new version" text.
                bool conVersion = version != null && version.Length > 0;
                runActuVersion.Text = conVersion ? "Versión " + version + " lista. " : "Versión nueva lista. ";
                runActuTexto.Text = "Se instalará sola en el próximo cierre de día.";
                pnlActuPendiente.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ActuLog.Excepcion("mostrando el aviso de actualizacion", ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It reads the local version from the last line of TPVVersion.txt,
        /// for example "1.2" from lines "1.0" and "1.2", or an empty string for an empty file. If
        /// the published version is greater, it shows the notice when that version is already
        /// downloaded and starts the download otherwise. It returns false for a newer version or
        /// any error and true otherwise; the caller shown ignores the result.
        /// </summary>
        private bool revisarVersion()
        {
            try
            {
                StreamReader readTxt = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "TPVVersion.txt");
                string strRead = "";
                string strTexto = "";

                while (strTexto != null)
                {
                    strTexto = readTxt.ReadLine();
                    if (strTexto != null)
                        strRead = strTexto;
                }
                readTxt.Dispose();
                // This value from the file replaces the VersionTPV set from VersionInstalada
                // before the check started.
                ParametersClass.VersionTPV = strRead;

                // An empty published version, meaning no manifest was read, leaves everything as
                // it is.
                if (_verPublicada.Length > 0)
                {
                    string verSurv = _verPublicada;
                    if (EsVersionMayor(verSurv, strRead))
                    {
                        ParametersClass.NuevaVersionTPV = verSurv;
                        // Ya descargada y pendiente de aplicar para esta misma versión: solo se avisa.
                        string verPendEnDisco, shaPendEnDisco;
                        // Counts as already downloaded only when the saved flag is set, a pending
                        // marker exists and its version equals the published one.
                        bool yaDescargada
                            = DorriTix.Properties.Settings.Default.swActu && ActualizacionPendiente.Hay(out verPendEnDisco, out shaPendEnDisco)
                              && verPendEnDisco == verSurv;
                        if (yaDescargada)
                        {
                            MostrarAvisoActualizacion(verSurv);
                        }
                        else
                        {
                            // Sin bandera o con la de otra versión: se descarga de nuevo.
                            if (DorriTix.Properties.Settings.Default.swActu)
                            {
                                ActuLog.Escribir("la version pendiente no coincide con la publicada (" +
                                                 verSurv + "): se vuelve a descargar");
                                // The flag is cleared before the new download, so a stale pending
                                // update for another version is not treated as ready.
                                DorriTix.Properties.Settings.Default.swActu = false;
                                DorriTix.Properties.Settings.Default.Save();
                            }
                            // This is the one place the download thread is started.
                            trDescargarActu.Start();
                        }
                        return false;
                    }
                    // No hay versión publicada más nueva.
                    ParametersClass.VersionTPV = strRead;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>Indica si la versión remota es mayor que la local.</summary>
        private static bool EsVersionMayor(string remota, string local)
        {
            return ActualizacionPendiente.EsMayor(remota, local);
        }

        /// <summary>
        /// First-run setup, active only in op 1, when licence control is not disabled and
        /// EMPRESA.ACTIVAR_DEMO is 1. It asks the licence server whether this machine is known,
        /// repeats the company-data dialog until it is filled in or the user postpones, then clears
        /// the flag. After that it installs or recovers a licence and restarts the app. Errors are
        /// logged and shown, and Loaded continues.
        /// </summary>
        private void RevisarDemo()
        {
            try
            {
                if (op != 1)
                    return;

                if (LicenciaServicio.ControlDesactivado())
                    return;

                DataTable tblempr = sqlaccfb.LoadTable("Select ACTIVAR_DEMO from empresa");
                if (tblempr == null || tblempr.Rows.Count == 0)
                    return;
                if (Convert.IsDBNull(tblempr.Rows[0]["ACTIVAR_DEMO"]))
                    return;
                if (Convert.ToInt16(tblempr.Rows[0]["ACTIVAR_DEMO"]) != 1)
                    return;

                LicenciaLog.Escribir("=== primer arranque: configuración inicial + licencia de prueba");
                // The login window stays hidden during the setup dialogs and is shown again on any
                // failure path.
                Hide();
                try
                {
                    ClassLicenciaAPI licApi = new ClassLicenciaAPI();
                    bool conServidor = licApi.Login_API();

                    // ¿Este equipo ya le consta al servidor? Se pregunta ANTES de pedir los datos de
                    // empresa. El equipo se reconoce por la huella MAC.
                    EquipoConocido equipo = null;
                    if (conServidor)
                    {
                        if (string.IsNullOrEmpty(ParametersClass.Mac))
                            ParametersClass.Mac = HuellaEquipo.Calcular();
                        licApi.CargarConfigLicencia();
                        // A null answer means the server could not be asked. That is kept apart
                        // from Encontrado false, which means the server does not know the machine.
                        equipo = licApi.ConsultarEquipo(ParametersClass.Mac, ParametersClass.idapp);

                        if (equipo == null)
                            LicenciaLog.Escribir("consulta previa: el servidor no respondió (no se pudo preguntar). NO significa que el equipo sea virgen: se sigue con el flujo de prueba.");
                        else if (!equipo.Encontrado)
                            LicenciaLog.Escribir("consulta previa: el servidor no conoce este equipo (instalación nueva).");
                        else
                        {
                            LicenciaLog.Escribir("consulta previa: el servidor ya conoce este equipo: empresa='" + equipo.Empresa +
                                                 "' demo=" + equipo.EsDemo +
                                                 " hasta=" + (equipo.Hasta.HasValue ? equipo.Hasta.Value.ToString("yyyy-MM-dd") : "?"));
                            // For a known machine, EMPRESA.NOMBRE is pre-filled with the server's
                            // company name, quotes doubled, so the data dialog opens with it.
                            if (!string.IsNullOrEmpty(equipo.Empresa) &&
                                !sqlaccfb.ExeSqlQuieto("update EMPRESA set NOMBRE='" + equipo.Empresa.Replace("'", "''") + "'"))
                                LicenciaLog.Escribir("consulta previa: no se pudo prerrellenar el nombre local de EMPRESA con '" +
                                                     equipo.Empresa + "'. El diálogo saldrá en blanco y, si el cliente teclea otro nombre, la licencia recuperada dará EmpresaDistinta en el próximo arranque.");
                        }
                    }
                    else
                        LicenciaLog.Escribir("consulta previa: sin conexión con el servidor de licencias. No se puede preguntar por este equipo (NO se concluye que sea virgen).");

                    // The loop only ends with the data saved (swconfigurado) or with the user
                    // postponing, which shuts the application down.
                    while (true)
                    {
                        WDatosEmpresa wdatos = new WDatosEmpresa();
                        wdatos.ShowDialog();
                        if (wdatos.swconfigurado)
                            break;
                        else
                        {
                            if (System.Windows.MessageBox.Show("No se configuraron los parametros iniciales!!Desea hacerlo despues?",
                                                "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                // El cliente aplaza: se cierra.
                                LicenciaLog.Escribir("el usuario aplaza la configuración inicial: se cierra");
                                System.Windows.Application.Current.Shutdown();
                                return;
                            }
                            // El cliente quiere seguir: se le vuelve a presentar el diálogo.
                        }
                    }
                    // Parameters are read again so that ParametersClass.Company, CIF and related
                    // values reflect what the dialog just saved before the licence steps use them.
                    sqlaccfb.LeerParametros();
                    if (!sqlaccfb.ExeSqlQuieto("update empresa set ACTIVAR_DEMO =0"))
                        LicenciaLog.Escribir("configuración inicial: NO se pudo poner ACTIVAR_DEMO=0 (belt-and-braces). No abre agujero: el alta de WDatosEmpresa ya reinserta EMPRESA sin esa columna (WDatosEmpresa.xaml.cs:165-174) y su DEFAULT es 0, así que el próximo arranque verificará con normalidad.");

                    // Without a licence the window is shown again and Loaded goes on with a normal
                    // start.
                    if (!AltaLicenciaDemoInicial(licApi, conServidor, equipo))
                    {
                        Show();
                        return;
                    }

                    // A 30-day trial period is saved in the user settings before restarting.
                    DorriTix.Properties.Settings.Default.diasLic = 30;
                    DorriTix.Properties.Settings.Default.Save();
                    // Se reinicia la aplicación con la licencia ya instalada.
                    System.Diagnostics.Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception)
                {
                    // The window is shown again before the exception goes to the outer handler, so
                    // the user is not left with no visible window.
                    Show();
                    throw;
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("configuración inicial", ex);
                System.Windows.MessageBox.Show("No se pudo completar la configuración inicial.\r" + ex.Message,
                                "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// El alta de la licencia de prueba tras haber rellenado los datos de empresa, o la
        /// recuperación de la que el servidor ya tiene para este equipo. Devuelve false si no
        /// queda ninguna licencia instalada.
        /// </summary>
        private bool AltaLicenciaDemoInicial(ClassLicenciaAPI licApi, bool conServidor, EquipoConocido equipo)
        {
            // Without the server nothing can be installed, so the user is told to connect and
            // reopen the app.
            if (!conServidor)
            {
                LicenciaUI.MostrarAviso("Sin conexión con el servidor",
                    "No se ha podido contactar con el servidor de licencias para activar su prueba.",
                    "Conecte el equipo a Internet y vuelva a abrir la aplicación.", ofrecerRenovar: false, ofrecerDemo: false,
                    textoContinuar: "Continuar");
                return false;
            }

            // Un equipo que el servidor ya conoce no vuelve a entrar por la prueba: se recupera
            // la licencia que tiene a su nombre.
            if (equipo != null && equipo.Encontrado && !string.IsNullOrEmpty(equipo.TextKeys))
            {
                // A company name that differs from the server's is only logged; the recovered
                // licence is installed anyway.
                if (!string.Equals((equipo.Empresa ?? "").Trim(), (ParametersClass.Company ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    LicenciaLog.Escribir("recuperando licencia: el nombre tecleado ('" + ParametersClass.Company +
                                         "') NO coincide con el de la licencia del servidor ('" + equipo.Empresa +
                                         "'). La licencia se instala igualmente, pero el proximo arranque dara EmpresaDistinta.");
                LicenciaLog.Escribir("recuperando la licencia que el servidor tiene para este equipo: empresa='" + equipo.Empresa +
                                     "' demo=" + equipo.EsDemo +
                                     " hasta=" + (equipo.Hasta.HasValue ? equipo.Hasta.Value.ToString("yyyy-MM-dd") : "?"));
                // The local licence schema is ensured before saving the key with the server's
                // company id, and parameters are reread so the new licence values are loaded.
                licApi.AsegurarEsquemaLic(sqlaccfb);
                licApi.GuardarKeyLocal(sqlaccfb, equipo.TextKeys, equipo.Idcomp, ParametersClass.idapp, ParametersClass.idver);
                sqlaccfb.LeerParametros();
                return true;
            }

            // Sin configuración de licencia la empresa se da de alta en el servidor, que emite el idcomp.
            if (!licApi.CargarConfigLicencia())
            {
                // When no licence configuration loads, the company is registered first so the
                // server issues an idcomp; failure to register stops the setup.
                if (!AltaEmpresaEnServidor(licApi, sqlaccfb))
                    return false;
            }
            // The request window decides the outcome: LicenciaInstalada false (cancelled or no
            // trial available) returns false.
            WEnviarSoliLic_xaml wenv = new WEnviarSoliLic_xaml();
            wenv.ShowDialog();
            if (!wenv.LicenciaInstalada)
            {
                LicenciaLog.Escribir("configuración inicial: no quedó licencia instalada (cancelado o sin prueba disponible). El próximo arranque verifica con normalidad y, si no hay licencia, ofrece el muro.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Alta de la EMPRESA en el servidor de licencias: el idcomp lo emite el servidor.
        /// Si el CIF ya existe se pregunta antes de vincular el terminal a esa empresa y, si no
        /// se acepta, se permite corregir los datos una vez.
        /// </summary>
        internal static bool AltaEmpresaEnServidor(ClassLicenciaAPI licApi, SQLClassFB sqlaccfb, bool permitirCorregir = true)
        {
            // Email y teléfonos salen de la propia EMPRESA del TPV.
            if (string.IsNullOrWhiteSpace(ParametersClass.CIF))
            {
                // The CIF identifies the company on the server, so without it no request is sent.
                LicenciaLog.Escribir("alta empresa: sin CIF, no se puede identificar la empresa");
                LicenciaUI.MostrarAviso("Falta el CIF", "No se puede dar de alta la empresa sin su CIF/NIF.",
                    "Vuelva a abrir la aplicación e introdúzcalo en los datos de la empresa.",
                    ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
                return false;
            }

            string email = "", telefono = "", movil = "";
            try
            {
                // Email and phones come from the local EMPRESA row, and DBNull becomes an empty
                // string. A read error is only logged, and registration continues with blanks.
                DataTable tblEmp = sqlaccfb.LoadTableQuieto("Select EMAIL, TEL1, TEL2 from empresa");
                if (tblEmp != null && tblEmp.Rows.Count > 0)
                {
                    email = Convert.IsDBNull(tblEmp.Rows[0]["EMAIL"]) ? "" : tblEmp.Rows[0]["EMAIL"].ToString();
                    telefono = Convert.IsDBNull(tblEmp.Rows[0]["TEL1"]) ? "" : tblEmp.Rows[0]["TEL1"].ToString();
                    movil = Convert.IsDBNull(tblEmp.Rows[0]["TEL2"]) ? "" : tblEmp.Rows[0]["TEL2"].ToString();
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("leyendo contacto de EMPRESA para el alta", ex);
            }

            var r = licApi.AltaEmpresa(ParametersClass.Company, ParametersClass.CIF, email, ParametersClass.Contacto,
                                       telefono, movil, ParametersClass.Address);
            // A usable reply must be non-null, report success and carry an idcomp greater than
            // zero; anything else shows a notice and returns false.
            if (!(r != null && r.status && r.idcomp > 0))
            {
                LicenciaLog.Escribir("alta empresa: sin respuesta válida del servidor (empresa='" + ParametersClass.Company +
                                     "' cif='" + ParametersClass.CIF + "')");
                LicenciaUI.MostrarAviso("No se pudo registrar la empresa",
                    "El servidor de licencias no pudo dar de alta la empresa en este momento.",
                    "Compruebe la conexión a Internet y vuelva a abrir la aplicación.",
                    ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
                return false;
            }
            if (r.ya_existia)
            {
                // El CIF ya constaba: se pregunta antes de vincular el terminal a esa empresa.
                MessageBoxResult resVincular = System.Windows.MessageBox.Show(
                    "Ya hay una empresa registrada con el CIF " + ParametersClass.CIF + ":\r\r     « " + r.descrip + " »\r\r" +
                    "Si es su empresa, este terminal se vinculará a ella y compartirán la licencia.\r" +
                    "¿Desea continuar?\r\r" +
                    "Si NO reconoce ese nombre, pulse No y revise el CIF: probablemente lo tecleó mal.",
                    "Empresa ya registrada", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (resVincular != MessageBoxResult.Yes)
                {
                    LicenciaLog.Escribir("alta empresa: el usuario NO vincula al CIF existente '" + ParametersClass.CIF +
                                         "' (registrado como '" + r.descrip + "'). Revisar CIF.");
                    // On the retry call permitirCorregir is false, so a second refusal ends with
                    // false instead of another correction round.
                    if (!permitirCorregir)
                        return false;
                    // Un error en el CIF no abandona la instalación: el cliente repasa la ficha y
                    // se reintenta una vez.
                    try
                    {
                        WDatosEmpresa wDatosCorr = new WDatosEmpresa();
                        wDatosCorr.ShowDialog();
                        // The edited data are reread so that the retry sends the corrected CIF and
                        // company fields.
                        sqlaccfb.LeerParametros();
                        LicenciaLog.Escribir("alta empresa: datos corregidos, se reintenta con cif='" + ParametersClass.CIF + "'");
                    }
                    catch (Exception exCorr)
                    {
                        LicenciaLog.Excepcion("alta empresa: corrigiendo los datos de empresa", exCorr);
                        return false;
                    }
                    return AltaEmpresaEnServidor(licApi, sqlaccfb, permitirCorregir: false);
                }
                LicenciaLog.Escribir("alta empresa: el usuario vincula al CIF existente '" + ParametersClass.CIF +
                                     "' (empresa '" + r.descrip + "', idcomp=" + r.idcomp + ")");
            }
            else
                LicenciaLog.Escribir("alta empresa: creada '" + ParametersClass.Company + "' cif='" + ParametersClass.CIF +
                                     "' -> idcomp=" + r.idcomp);
            // Only reached after a new company was created or the user accepted linking, so idcomp
            // always comes from a valid server reply.
            ParametersClass.idcomp = r.idcomp;
            return true;
        }

        /// <summary>
        /// Startup sequence for the picker. It runs first-run setup, the optional database script,
        /// the employee query and first page, the parameter read, the pending-update notice and,
        /// once per app run, the version check.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The UI thread gets an en-US culture with '.' for decimals and ',' for grouping, so
            // numbers are parsed and formatted the same way on every machine.
            CultureInfo ci = new CultureInfo("en-US");
            ci.NumberFormat.CurrencyDecimalSeparator = ".";
            ci.NumberFormat.CurrencyGroupSeparator = ",";
            ci.NumberFormat.NumberDecimalSeparator = ".";
            ci.NumberFormat.NumberGroupSeparator = ",";
            Thread.CurrentThread.CurrentUICulture = ci;
            Thread.CurrentThread.CurrentCulture = ci;

            // The update and licence flags are reset at each load; the update flags are set to
            // true again only by a completed download.
            ParametersClass.ActualizadorDes = false;
            ParametersClass.ActualizarApp = false;
            ParametersClass.LicenciaActiva = false;

            ArranqueLog.Paso("Loaded: antes de RevisarDemo");
            // First-run setup runs before the script and data load; on success it restarts the
            // app, so the remaining steps matter only on a normal start or when setup ends without
            // a licence.
            RevisarDemo();
            ArranqueLog.Paso("Loaded: antes de ActualizarBD");
            // The script runs before CargarDatos, so the employee query sees any changes it makes.
            ActualizarBD();
            ArranqueLog.Paso("Loaded: antes de CargarDatos");
            CargarDatos();

            ArranqueLog.Paso("Loaded: antes de btnforward_Click");
            // With posibtn still 0 this draws the first page of employees.
            btnforward_Click(sender, e);
            ArranqueLog.Paso("Loaded: antes de LeerParametros");
            sqlaccfb.LeerParametros();
            ArranqueLog.Paso("Loaded: parametros leidos");

            // The grid is shown first; the PIN pad only appears once an employee is chosen in op
            // 1.
            gridPin.Visibility = System.Windows.Visibility.Hidden;

            // ¿Hay ya una actualización bajada de antes? En ese caso se avisa desde el primer momento.
            string yaPendiente, yaShaPendiente;
            // An update downloaded in an earlier run is announced at once, before the new check
            // finishes.
            if (ActualizacionPendiente.Hay(out yaPendiente, out yaShaPendiente))
                MostrarAvisoActualizacion(yaPendiente);

            // Una sola comprobación de versión por ciclo de aplicación.
            if (!_actualizacionRevisada)
            {
                // The static flag is set before the check starts, so reopening this window in the
                // same run does not check again or restart the download thread.
                _actualizacionRevisada = true;

                ArranqueLog.Paso("Loaded: antes de RevisarActualizacion (FTP)");
                RevisarActualizacion();
                ArranqueLog.Paso("Loaded: despues de RevisarActualizacion");
            }
            ArranqueLog.Paso("Loaded: TERMINA");
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // When used as a picker, closing only ends this window and leaves the caller running.
            if (op == 2)
            {
                Close();
                return;
            }
            // Aquí no hay nada que apagar todavía: salida directa.
            SalidaLog.Terminar("boton Salir del login");
        }

        /// <summary>
        /// Contenido del botón del empleado: un icono de persona en un círculo de color y el
        /// nombre debajo.
        /// </summary>
        FrameworkElement ContenidoEmpleado(string nombre)
        {
            StackPanel panel = new StackPanel() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            Border cabezaCirculo = new Border()
            {
                Width = 56,
                Height = 56,
                CornerRadius = new System.Windows.CornerRadius(28),
                Background = new System.Windows.Media.LinearGradientBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E7089"),
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#124D61"), 90),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C3A49")),
                BorderThickness = new System.Windows.Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect()
                {
                    Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0E4051"),
                    BlurRadius = 9, ShadowDepth = 2, Opacity = .45
                }
            };

            Viewbox cabezaIcono = new Viewbox() { Width = 34, Height = 34, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Canvas cabezaDibujo = new System.Windows.Controls.Canvas() { Width = 24, Height = 24 };
            cabezaDibujo.Children.Add(new System.Windows.Shapes.Path() { Data = System.Windows.Media.Geometry.Parse(_persona), Fill = System.Windows.Media.Brushes.White });
            cabezaDibujo.Children.Add(new System.Windows.Shapes.Path() { Data = System.Windows.Media.Geometry.Parse(_pajarita), Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E0A73B")) });
            cabezaIcono.Child = cabezaDibujo;
            cabezaCirculo.Child = cabezaIcono;
            panel.Children.Add(cabezaCirculo);

            panel.Children.Add(new TextBlock()
            {
                Text = nombre,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                MaxWidth = 92,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1C2A2E")),
                Margin = new System.Windows.Thickness(0, 8, 0, 0)
            });

            return panel;
        }

        /// <summary>
        /// Digit key on the PIN pad: appends the key's label text, so every key wired here needs a
        /// TextBlock as its Content.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button num = sender as Button;
            TextBlock txtbloc = num.Content as TextBlock;
            txtpassword.Password += txtbloc.Text;
        }

        /// <summary>
        /// Backspace on the PIN pad: drops the last character and does nothing when the field is
        /// empty.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string contraseña = txtpassword.Password;
            if (contraseña.Length == 0) return;
            txtpassword.Password = contraseña.Remove(contraseña.Length - 1, 1);
        }

        /// <summary>
        /// Green key. During a PIN change it only advances that change. Otherwise it rejects an
        /// empty PIN and enforces the attempt limiter, then verifies the PIN for the chosen user.
        /// On success it opens the main window, and afterwards either ends the app or returns to
        /// the picker.
        /// </summary>
        private void btnimgreso_Click(object sender, RoutedEventArgs e)
        {
            if (_pasoCambio != PasoCambio.Ninguno)
            {
                AvanzarCambioPin();
                return;
            }

            if (txtpassword.Password.Length == 0)
            {
                WdialogmessageNuevo.Aviso("Teclea tu PIN para entrar.", "Falta el PIN",
                    TipoMensaje.Advertencia, this, "Entendido");
                return;
            }

            int usuario;
            // A UserID that is not a number leaves usuario at 0, and that value is used for both
            // the limiter key and the PIN check.
            int.TryParse((ParametersClass.UserID ?? "").Trim(), out usuario);

            // The wait is checked before the PIN is verified; while it lasts, nothing is checked
            // or recorded, and the typed PIN is discarded.
            int espera = _limitadorPin.SegundosDeEspera(usuario.ToString(), DateTime.Now);
            if (espera > 0)
            {
                txtpassword.Password = "";
                WdialogmessageNuevo.Aviso("Demasiados intentos. Espera " + espera + " segundos.", "No se pudo entrar",
                    TipoMensaje.Error, this, "Entendido");
                return;
            }

            bool acierto = sqlaccfb.ComprobarPin(usuario, txtpassword.Password);
            // Every verified attempt is recorded with its result; the limiter uses these to
            // compute the next wait.
            _limitadorPin.Registrar(usuario.ToString(), acierto, DateTime.Now);

            if (!acierto)
            {
                // A wrong PIN is cleared so the next try starts from an empty field.
                txtpassword.Password = "";
                WdialogmessageNuevo.Aviso("Ese PIN no es correcto. Vuelve a intentarlo.", "No se pudo entrar",
                    TipoMensaje.Error, this, "Entendido");
                return;
            }

            SalidaLog.Paso("login(PIN): ocultando login y abriendo TPV");
            // Same sequence as the direct login in btn_Click: the login window is hidden while the
            // modal main window runs, then swCerrar decides between ending and coming back.
            Hide();
            bool cerrar;

            if (ParametersClass.UsarWPrinNuevo)
            {
                WPrinNuevo wPrinNuevo = new WPrinNuevo();
                wPrinNuevo.ShowDialog();
                cerrar = wPrinNuevo.swCerrar;
            }
            else
            {
                WPrin wPrin = new WPrin();
                wPrin.ShowDialog();
                cerrar = wPrin.swCerrar;
            }
            SalidaLog.Paso("login(PIN): volvio del TPV, swCerrar=" + cerrar);

            if (cerrar)
            {
                SalidaLog.Terminar("login(PIN) swCerrar=true");
            }
            else
            {
                VolverASeleccionUsuario();
            }
        }

        /// <summary>Avisa en la propia pantalla del login, que es donde está quién cambia el PIN.</summary>
        void MensajePin(string texto, bool esAviso)
        {
            // Warnings are drawn in red. Other messages use the InkSoft brush resource, which
            // FindResource requires to exist.
            lblMensajePin.Text = texto;
            lblMensajePin.Foreground = esAviso
                ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B23A2E"))
                : (System.Windows.Media.Brush)FindResource("InkSoft");
        }

        /// <summary>
        /// Inicia el cambio de PIN del usuario seleccionado desde la pantalla de login.
        /// </summary>
        private void btnCambiarPin_Click(object sender, RoutedEventArgs e)
        {
            // Por si quedaron valores de un cambio empezado y abandonado a la mitad.
            _pasoCambio = PasoCambio.Actual;
            // Starting a change discards any partial change and the digits already typed.
            _pinActualTecleado = "";
            _pinNuevoTecleado = "";
            txtpassword.Password = "";
            MensajePin("Teclea tu PIN actual y pulsa la tecla verde.", false);
        }

        /// <summary>
        /// Runs one step of the PIN change each time the green key is pressed. The entry is taken
        /// and the field is cleared first, so every step starts empty. The steps are: verify the
        /// current PIN under the same limiter as login, validate the new one with ReglasPin, then
        /// require an identical repeat before saving.
        /// </summary>
        private void AvanzarCambioPin()
        {
            string introducido = txtpassword.Password;
            txtpassword.Password = "";

            int usuario;
            int.TryParse((ParametersClass.UserID ?? "").Trim(), out usuario);

            if (_pasoCambio == PasoCambio.Actual)
            {
                // The current-PIN step shares the login's limiter and key, so failed attempts here
                // and at login add up to one wait.
                int espera = _limitadorPin.SegundosDeEspera(usuario.ToString(), DateTime.Now);
                if (espera > 0)
                {
                    MensajePin("Demasiados intentos. Espera " + espera + " segundos.", true);
                    return;
                }

                bool aciertoActual = sqlaccfb.ComprobarPin(usuario, introducido);
                _limitadorPin.Registrar(usuario.ToString(), aciertoActual, DateTime.Now);

                if (!aciertoActual)
                {
                    MensajePin("Ese no es tu PIN actual.", true);
                    return;
                }
                // The verified current PIN is kept only for the rule check on the new PIN and is
                // cleared when the change completes or is abandoned.
                _pinActualTecleado = introducido;
                _pasoCambio = PasoCambio.Nuevo;
                MensajePin("Teclea tu PIN nuevo: de 4 a 8 números.", false);
                return;
            }

            if (_pasoCambio == PasoCambio.Nuevo)
            {
                // Motivo returns an empty string for an acceptable PIN, and otherwise the reason
                // shown to the user; the step stays at Nuevo until a PIN passes.
                string motivo = ReglasPin.Motivo(introducido, _pinActualTecleado);
                if (motivo != "")
                {
                    MensajePin(motivo, true);
                    return;
                }
                _pinNuevoTecleado = introducido;
                _pasoCambio = PasoCambio.Repetir;
                MensajePin("Repite el PIN nuevo.", false);
                return;
            }

            // Only the Repetir step reaches here. A different second entry sends the user back to
            // typing the new PIN, while the verified current PIN is kept.
            if (introducido != _pinNuevoTecleado)
            {
                _pasoCambio = PasoCambio.Nuevo;
                MensajePin("No coinciden. Teclea otra vez el PIN nuevo.", true);
                return;
            }

            // The new PIN is saved for this user, then all change state is cleared so the green
            // key logs in again.
            sqlaccfb.FijarPin(usuario, _pinNuevoTecleado);
            _pasoCambio = PasoCambio.Ninguno;
            _pinActualTecleado = "";
            _pinNuevoTecleado = "";
            MensajePin("", false);
            WdialogmessageNuevo.Aviso("Tu PIN ha cambiado. Ya puedes entrar con el nuevo, aquí y en el móvil.",
                "PIN cambiado", TipoMensaje.Exito, this, "Entendido");
        }

        /// <summary>
        /// Returns to the employee grid after the main window closes without ending the app. It
        /// clears the PIN pad, any PIN change, the header and the session's permissions and role,
        /// then shows and activates this window so it comes back to the front.
        /// </summary>
        private void VolverASeleccionUsuario()
        {
            gridPin.Visibility = System.Windows.Visibility.Hidden;
            grdbuttons.Visibility   = System.Windows.Visibility.Visible;
            txtpassword.Password    = "";
            lblcate.Text            = "";
            _pasoCambio = PasoCambio.Ninguno;
            _pinActualTecleado = "";
            _pinNuevoTecleado = "";
            lblMensajePin.Text = "";
            ParametersClass.Permisos.Clear();
            ParametersClass.RolId = 0;
            ParametersClass.RolNombre = "";
            Show();
            Activate();
        }
    }
}
