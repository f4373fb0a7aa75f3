/*
 * A WPF window that shows the state of the installed licence and, depending on the mode the caller
 * puts in op before showing it, offers the actions to import a key file, request a licence, change
 * plan, or get past a lock screen. Window_Loaded chooses the layout and calls mostrarLicencia.
 * mostrarLicencia reads the key from the CONFIG_LIC table or from Keylicence.txt beside the
 * executable, validates it against this machine and fills the labels. It also sets
 * _licenciaVigente, which decides what btnsoli does. Server calls go through ClassLicenciaAPI and
 * share ids and the machine address through static ParametersClass fields. The caller learns the
 * outcome from swactivada after the window closes.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WActivarLic.xaml
    /// </summary>
    public partial class WActivarLic : Window
    {

        /// <summary>
        /// Used only by btnactivar_Click, to decrypt the imported key text.
        /// </summary>
        SQLClassFB objcifrar;
        ClassAPI objApi;
        /// <summary>
        /// Outcome read by whoever opened the window once it closes. Window_Loaded resets it to
        /// false. It becomes true after a confirmed key import or a lock-screen revalidation that
        /// succeeds, and the exit button sets it back to false.
        /// </summary>
        public bool swactivada { get; set; }
        /// <summary>
        /// Mode that must be set before Loaded fires. A value of 2 hides the import button, 3 turns
        /// the window into the lock screen, and any other value keeps the default layout.
        /// </summary>
        public int op { get; set; }
        /// <summary>
        /// Why the app was blocked. It is read only on the lock-screen path, by PrepararMuro for
        /// the texts and by CaducidadConstatada for the request window.
        /// </summary>
        public MotivoBloqueo motivoMuro { get; set; }

        /// <summary>
        /// Si la licencia guardada sigue siendo válida. Con ella, el botón principal deja de ser
        /// "Solicitar" y pasa a gestionar la suscripción (cambiar de plan).
        /// </summary>
        private bool _licenciaVigente;

        public WActivarLic()
        {
            InitializeComponent();
            objcifrar = new SQLClassFB();
            objApi = new ClassAPI();
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns the physical address of the first interface, in enumeration order, whose address
        /// is not empty. The result is the plain hex string that PhysicalAddress.ToString produces,
        /// with no separators. It returns an empty string when no interface has one.
        /// </summary>
        public string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                // Once an address is found, the loop keeps going but no longer reassigns it, so
                // later adapters never replace the first hit.
                if (sMacAddress == String.Empty)// only return MAC Address from first card
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }



        /// <summary>
        /// Imports a key file chosen by the user. It decrypts the file, shows its fields in the
        /// labels and rejects it if it was issued for another network address. After the user
        /// confirms, it stores the file as Keylicence.txt beside the executable and ends the
        /// process.
        /// </summary>
        private void btnactivar_Click(object sender, RoutedEventArgs e)
        {
            DateTime dFDesde = DateTime.Now;
            DateTime dFHasta = DateTime.Now;
            DateTime dFechaAct;
            string cargakey = string.Empty;
            string Filelicence;
            string FileActivacion = string.Empty;
            string[] lin = null;
            string[] vse;

            // The folder of the running executable, which is where the installed key file lives.
            string DirApp = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            Filelicence = DirApp + "\\Keylicence.txt";
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            try
            {
                openFileDialog1.Filter = "txt files (*.txt)|*.txt";
                openFileDialog1.FilterIndex = 2;
                openFileDialog1.RestoreDirectory = true;
                // Nothing happens unless the user picks a file and presses OK.
                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Filelicence = openFileDialog1.FileName;

                    if (File.Exists(Filelicence))
                    {
                        try
                        {
                            // The second argument lets the reader detect the text encoding from a
                            // byte order mark.
                            TextReader archivoR = new StreamReader(Filelicence, true);
                            cargakey = archivoR.ReadToEnd();
                            archivoR.Close();
                            archivoR.Dispose();
                            // Keeps the raw encrypted text, because that text, not the decrypted
                            // one, is what gets written out as the installed key.
                            FileActivacion = cargakey;
                            string MacAddress = GetMACAddress();

                            cargakey = objcifrar.Decrypt(cargakey, "LICENSE_KEY_PLACEHOLDER");
                            // The decrypted key is a list of fields separated by ';'. Index 0 is
                            // the company, 1 the network address, 3 and 4 the start and end dates
                            // as year/month/day, and 6 the licence type. Indexes with no case are
                            // skipped.
                            lin = cargakey.Split(';');
                            for (int i = 0; i <= lin.Length - 1; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        lblempresa.Text = "Empresa :" + lin[i];
                                        break;
                                    case 1:
                                        // The address stored in the key must equal this machine's
                                        // address exactly, including case and separators. A
                                        // mismatch returns before anything is written.
                                        if (lin[i] != MacAddress)
                                        {
                                            System.Windows.MessageBox.Show("La Clave de la Licencia no puede ser aplicada a este equipo!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            return;
                                        }
                                        break;


                                    case 3:
                                        vse = lin[i].Split('/');
                                        // The date is built from the parts split by '/', in year,
                                        // month, day order. A missing or non-numeric part throws,
                                        // which the catch below reports as an error.
                                        dFechaAct = new DateTime(Convert.ToInt32(vse[0]), Convert.ToInt32(vse[1]), Convert.ToInt32(vse[2]));
                                        lblfechas.Text = "Desde " + dFechaAct.ToString("dd-MMM-yyyy");
                                        break;
                                    case 4:
                                        vse = lin[i].Split('/');
                                        dFechaAct = new DateTime(Convert.ToInt32(vse[0]), Convert.ToInt32(vse[1]), Convert.ToInt32(vse[2]));
                                        lblfechas.Text += " Hasta " + dFechaAct.ToString("dd-MMM-yyyy");
                                        // The end date goes into the shared parameters as soon as
                                        // it is parsed, before the user confirms the activation.
                                        ParametersClass.FechaFinLic = dFechaAct;
                                        dFDesde = dFechaAct;
                                        break;
                                    case 5:
                                        break;
                                    case 6:
                                        // Any value other than exactly "FULL", including a missing
                                        // field, shows as a demo licence.
                                        if (lin[i] == "FULL") lbltipo.Text = "LICENCIA FULL";
                                        else lbltipo.Text = "LICENCIA DEMO";
                                        break;
                                }
                            }

                            // Answering No leaves the window open with the parsed data shown, and
                            // no file is written.
                            if (System.Windows.MessageBox.Show("Esta seguro de activar la Licencia ?", "Confirmacion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                            // The target is always Keylicence.txt next to the executable, wherever
                            // the chosen file came from.
                            Filelicence = DirApp + "\\Keylicence.txt";
                            // The old file is deleted first because the writer below opens in
                            // append mode and would otherwise add to the old key.
                            if (File.Exists(Filelicence)) File.Delete(Filelicence);
                            TextWriter archivoW = new StreamWriter(Filelicence, true);
                            // WriteLine adds a line break after the key. mostrarLicencia trims the
                            // file content when it reads it back.
                            archivoW.WriteLine(FileActivacion);
                            archivoW.Close();
                            archivoW.Dispose();
                            swactivada = true;
                            Close();
                            // Exiting the process right after closing means the caller never
                            // continues with this window's result. The new key is read on the next
                            // start.
                            System.Environment.Exit(0);
                        }
                        catch (Exception w)
                        {
                            // Any failure while reading, decrypting, parsing or writing ends up
                            // here. The window stays open and the installed key is left as it was,
                            // unless the failure happened after the delete.
                            System.Windows.MessageBox.Show("Error: " + w.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                           
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("El Archivo de la Clave no Existe!!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            finally
            {
                // Runs on every path, including the early returns inside the try, so the dialog is
                // always disposed.
                if (openFileDialog1 != null) ((IDisposable)openFileDialog1).Dispose();
            }
        }

        /// <summary>
        /// Sin suscripción vigente abre la solicitud normal de siempre. Con suscripción vigente
        /// gestiona el cambio de plan.
        /// </summary>
        private void btnsoli_Click(object sender, RoutedEventArgs e)
        {
            // _licenciaVigente is set by mostrarLicencia. Until that has run it is false, so the
            // button opens the normal request.
            if (_licenciaVigente)
            {
                CambiarDePlan();
            }
            else
            {
                // Modal request window. This branch does not refresh the labels after it closes.
                WEnviarSoliLic_xaml WndEnviarSol = new WEnviarSoliLic_xaml();
                WndEnviarSol.ShowDialog();
            }
        }

        /// <summary>
        /// Cambio de plan con suscripción ya activa. Si el servidor indica que no hay suscripción
        /// que cambiar, se reconduce a la solicitud normal.
        /// </summary>
        private void CambiarDePlan()
        {
            // The order of steps matters. First log in, then make sure the company and application
            // ids are known, and only then call the plan endpoints with those ids and the machine
            // address. Every exception is logged and shown as a generic error.
            try
            {
                var lic = new ClassLicenciaAPI();
                // Nothing else is tried without a successful login to the licence server.
                if (!lic.Login_API())
                {
                    System.Windows.MessageBox.Show("No hay conexion con el servidor de licencias. Intentelo mas tarde.",
                        "Cambiar de plan", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // One retry to resolve the ids from the server configuration. The second check
                // then decides whether the flow can continue.
                if (ParametersClass.idcomp == 0 || ParametersClass.idapp == 0)
                    lic.CargarConfigLicencia(); // se reintenta resolver aquí
                if (ParametersClass.idcomp == 0 || ParametersClass.idapp == 0)
                {
                    System.Windows.MessageBox.Show("No se pudo identificar la empresa/aplicacion en el servidor.",
                        "Cambiar de plan", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Uses the stored machine address when there is one and falls back to computing
                // the fingerprint.
                string mac = string.IsNullOrEmpty(ParametersClass.Mac) ? HuellaEquipo.Calcular() : ParametersClass.Mac;
                var sqlFB = new SQLClassFB();

                // Si ya hay un cambio programado, se ofrece cancelarlo.
                string snapPlan, snapProg, snapFecha;
                // Reads the locally stored plan snapshot. A non-empty scheduled plan means a
                // change is already pending.
                lic.LeerSnapshotPlan(sqlFB, out snapPlan, out snapProg, out snapFecha);
                if (!string.IsNullOrEmpty(snapProg))
                {
                    // Yes cancels the pending change on the server. No falls through to pick a
                    // different plan. Cancel leaves everything unchanged.
                    var d = System.Windows.MessageBox.Show(
                        "Ya tienes un cambio programado a \"" + snapProg + "\"" +
                        (snapFecha != "" ? " el " + FormatearFecha(snapFecha) : "") +
                        ".\r¿Cancelarlo?  (Si = cancelar y seguir con el plan actual · No = elegir otro plan)",
                        "Cambio de plan programado", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (d == MessageBoxResult.Cancel) return;
                    if (d == MessageBoxResult.Yes)
                    {
                        string msgC;
                        if (lic.CancelarCambioPlan(ParametersClass.idcomp, mac, ParametersClass.idapp, out msgC))
                        {
                            // The local snapshot is cleared with empty strings only when the
                            // server confirms the cancellation.
                            lic.GuardarCambioProgramadoLocal(sqlFB, "", "");
                            System.Windows.MessageBox.Show("Se canceló el cambio. Sigues con tu plan actual.",
                                "Cambiar de plan", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else System.Windows.MessageBox.Show("No se pudo cancelar el cambio." +
                            (string.IsNullOrEmpty(msgC) ? "" : "\r" + msgC), "Cambiar de plan",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        // The labels are refreshed whether or not the cancellation worked.
                        mostrarLicencia();
                        return;
                    }
                }

                int idplan = LicenciaUI.ElegirPlanFull(lic, ParametersClass.idapp);
                // A plan id of zero or less is taken to mean the user backed out of the plan
                // picker.
                if (idplan <= 0) return;

                var r = lic.CambiarPlan(ParametersClass.idcomp, mac, ParametersClass.idapp, idplan);
                // The result flags are checked in a fixed order: already on that plan, no
                // subscription to change, success. Anything else falls through to the generic
                // warning, which includes the server message if there is one.
                if (r.SinCambios)
                {
                    System.Windows.MessageBox.Show("Ya esta suscrito a ese plan.", "Cambiar de plan",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (r.SinSuscripcion)
                {
                    // Sin suscripción que cambiar: se pasa a la solicitud normal.
                    var WndEnviarSol = new WEnviarSoliLic_xaml();
                    WndEnviarSol.ShowDialog();
                    mostrarLicencia();
                    return;
                }
                if (r.Ok)
                {
                    // Stores the new plan and its effective date locally, so mostrarLicencia can
                    // show the pending-change panel without asking the server again.
                    lic.GuardarCambioProgramadoLocal(sqlFB, r.PlanNuevo, r.FechaEfectiva);
                    System.Windows.MessageBox.Show(
                        "Tu plan cambiara a \"" + r.PlanNuevo + "\" el " + FormatearFecha(r.FechaEfectiva) + ".\r" +
                        "Seguiras con el plan actual hasta esa fecha.", "Cambio de plan programado",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    mostrarLicencia();
                    return;
                }
                System.Windows.MessageBox.Show(
                    "No se pudo cambiar el plan." + (string.IsNullOrEmpty(r.Mensaje) ? "" : "\r" + r.Mensaje),
                    "Cambiar de plan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("cambiando de plan", ex);
                System.Windows.MessageBox.Show("Ocurrio un error al cambiar de plan.", "Cambiar de plan",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// yyyy-MM-dd -> dd/MM/yyyy. Si llega con otro formato, se devuelve tal cual en vez de lanzar.
        /// </summary>
        private string FormatearFecha(string yyyyMMdd)
        {
            DateTime f;
            // An exact match on the invariant year-month-day pattern is rewritten as
            // day/month/year. For example, "YYYY-MM-DD" becomes "DD/MM/YYYY".
            if (DateTime.TryParseExact(yyyyMMdd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out f)) return f.ToString("dd/MM/yyyy");
            // Any other text, including an empty string, is returned unchanged. Null becomes an
            // empty string.
            return yyyyMMdd ?? "";
        }

        /// <summary>
        /// Lee el snapshot guardado; si no hay, intenta tomarlo del servidor y, si no, deduce el plan
        /// de la duración de la clave.
        /// </summary>
        private void CargarSnapshot(LicenciaKey lk, out string planActual, out string planProg, out string fechaCambio)
        {
            // Produces the readable plan name and any scheduled change. The order of sources is
            // the local snapshot, then the server, then an estimate from the key dates. planProg
            // and fechaCambio are only filled from the first two sources.
            var lic = new ClassLicenciaAPI();
            var sqlFB = new SQLClassFB();
            // The local schema is prepared before the snapshot is read.
            lic.AsegurarEsquemaLic(sqlFB);
            lic.LeerSnapshotPlan(sqlFB, out planActual, out planProg, out fechaCambio);

            if (string.IsNullOrEmpty(planActual))
            {
                string mac = string.IsNullOrEmpty(ParametersClass.Mac) ? HuellaEquipo.Calcular() : ParametersClass.Mac;
                string pa, pp, fc;
                // The server copy replaces the outputs only when the synchronisation reports
                // success. Otherwise they keep what the local read returned.
                if (lic.SincronizarSnapshotPlan(sqlFB, mac, out pa, out pp, out fc))
                {
                    planActual = pa; planProg = pp; fechaCambio = fc;
                }
            }
            if (string.IsNullOrEmpty(planActual))
            {
                // Última opción: se estima por la duración de la propia clave.
                int dias = (int)(lk.Hasta.Date - lk.Desde.Date).TotalDays;
                if (lk.EsDemo) planActual = "Prueba (" + dias + " dias)";
                else
                {
                    string s;
                    if (dias >= 28 && dias <= 31) s = "Mensual";
                    else if (dias >= 88 && dias <= 92) s = "Trimestral";
                    else if (dias >= 178 && dias <= 183) s = "Semestral";
                    else if (dias >= 360 && dias <= 366) s = "Anual";
                    else s = dias + " dias";
                    planActual = s + " (estimado)";
                }
            }
        }

        /// <summary>
        /// Pinta la cabecera cuando no hay licencia que leer: empresa y aplicación del equipo.
        /// </summary>
        private void CabeceraSinLlave(string tipo, string estado)
        {
            // Null company, application or version values are treated as empty before trimming.
            string empresa = (ParametersClass.Company ?? "").Trim();
            lblempresa.Text = empresa.Length > 0 ? empresa : "Sin empresa";

            string app = (ParametersClass.desapp ?? "").Trim();
            string ver = (ParametersClass.desver ?? "").Trim();
            // With both parts present the result is "app  ·  ver". With one part empty, the
            // concatenation leaves just the other part. With both empty the label is blank.
            lblappver.Text = app.Length > 0 && ver.Length > 0 ? app + "  ·  " + ver : app + ver;

            lblfechas.Text = "";
            lbltipo.Text = tipo;
            lblestado.Text = estado;
        }

        /// <summary>
        /// Fills every licence label from the installed key. conSnapshot controls whether the plan
        /// snapshot is loaded, which may involve the local database and the server. Any exception
        /// is logged, and a message is shown only outside lock-screen mode.
        /// </summary>
        private void mostrarLicencia(bool conSnapshot = true)
        {
            try
            {
                // Llave en BD si la hay; si no, al fichero de siempre.
                string Filelicence = "";
                // Failures reading CONFIG_LIC are logged and swallowed, so the key file can still
                // be used.
                try
                {
                    var sqlKey = new SQLClassFB();
                    var dtKey = sqlKey.LoadTableQuieto("select KEY_LIC from CONFIG_LIC");
                    // Only the first row is used, and a DBNull value counts as no key.
                    if (dtKey != null && dtKey.Rows.Count > 0 && !Convert.IsDBNull(dtKey.Rows[0]["KEY_LIC"]))
                        Filelicence = dtKey.Rows[0]["KEY_LIC"].ToString();
                }
                catch (Exception exk)
                {
                    LicenciaLog.Excepcion("leyendo CONFIG_LIC en WActivarLic", exk);
                }
                // The key file next to the executable is used only when the database gave no key.
                if (string.IsNullOrEmpty(Filelicence))
                {
                    string DirApp = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    string Filelicence_archivo = DirApp + "\\Keylicence.txt";
                    if (File.Exists(Filelicence_archivo)) Filelicence = File.ReadAllText(Filelicence_archivo).Trim();
                }
                if (string.IsNullOrEmpty(Filelicence))
                {
                    CabeceraSinLlave("SIN LICENCIA", "Licencia: no activada");
                    return;
                }

                // A null result means the key text could not be read as a licence, and the header
                // switches to the unreadable state.
                LicenciaKey lk = LicenciaKey.Parse(Filelicence);
                if (lk == null)
                {
                    CabeceraSinLlave("LICENCIA ILEGIBLE", "Licencia: no se puede leer");
                    return;
                }
                lblempresa.Text = lk.Empresa;
                // Lock-screen mode marks the dates as those of the installed key.
                if (op == 3)
                    lblfechas.Text = "Clave instalada: válida del " + lk.Desde.ToString("dd/MM/yyyy")
                                          + " al " + lk.Hasta.ToString("dd/MM/yyyy");
                else
                    lblfechas.Text = "Válida del " + lk.Desde.ToString("dd/MM/yyyy")
                                          + " al " + lk.Hasta.ToString("dd/MM/yyyy");

                // App y versión que trae la licencia.
                lblappver.Text = lk.App + (string.IsNullOrEmpty(lk.Version) ? "" : "  ·  " + lk.Version);
                lbltipo.Text = (op == 3 ? "CLAVE " : "") + (lk.EsDemo ? "DEMO" : "FULL");
                // The shared end date is always taken from the installed key, replacing any value
                // set earlier.
                ParametersClass.FechaFinLic = lk.Hasta;

                int restantes;
                // Validation compares the key with the machine fingerprint, company, application
                // and version, allowing the configured grace days. It also returns the days
                // remaining.
                EstadoLicencia est = lk.Validar(HuellaEquipo.Calcular(), ParametersClass.Company,
                                                ParametersClass.desapp, ParametersClass.desver,
                                                ParametersClass.DiasGraciaCaducidad, out restantes);

                // Plan: nombre legible y cambio programado.
                string snapPlan = "", snapProg = "", snapFecha = "";
                // Without the snapshot, the plan strings stay empty, so no plan suffix or
                // scheduled-change panel is shown.
                if (conSnapshot) CargarSnapshot(lk, out snapPlan, out snapProg, out snapFecha);

                string sufP = string.IsNullOrEmpty(snapPlan) ? "" : "  ·  " + snapPlan;
                if (est == EstadoLicencia.Valida)
                {
                    // The countdown appears only at 10 days or fewer. For example, 7 remaining
                    // days with plan "Mensual" reads "Activa  ·  Mensual  (caduca en 7 días)".
                    lblestado.Text = "Activa" + sufP + (restantes <= 10 ? "  (caduca en " + restantes + " días)" : "");
                    lblestado.Foreground = new SolidColorBrush(Color.FromRgb(0x4F, 0x8A, 0x5C));
                }
                else if (est == EstadoLicencia.EnGracia)
                {
                    lblestado.Text = "Caducada" + sufP + " (periodo de gracia)";
                    lblestado.Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0x6A, 0x17));
                }
                else
                {
                    // Any state other than valid or in grace is shown with the description that
                    // LicenciaKey gives for that state.
                    lblestado.Text = "Inactiva  ·  " + LicenciaKey.Describir(est);
                    lblestado.Foreground = new SolidColorBrush(Color.FromRgb(0xB2, 0x3A, 0x2E));
                }
                // A licence in its grace period still counts as current, so the button offers a
                // plan change rather than a new request.
                _licenciaVigente = est == EstadoLicencia.Valida || est == EstadoLicencia.EnGracia;
                // Con suscripción vigente este botón gestiona la suscripción, no solicita una licencia nueva.
                if (txtBtnSoli != null) txtBtnSoli.Text = _licenciaVigente ? "Cambiar de plan" : "Solicitar";

                // Cambio programado hasta el fin de periodo (visibilidad: sin esto "Cambiar de plan"
                // parece haber fallado, porque en pantalla no cambia nada).
                if (pnlcambio != null)
                {
                    // The panel is shown only when a scheduled plan exists, and collapsed
                    // otherwise, so an old notice never stays on screen.
                    if (!string.IsNullOrEmpty(snapProg))
                    {
                        lblcambio.Text = "Cambio de plan programado a \"" + snapProg + "\"" +
                                         (string.IsNullOrEmpty(snapFecha) ? "" : " el " + FormatearFecha(snapFecha)) + ".";
                        pnlcambio.Visibility = System.Windows.Visibility.Visible;
                    }
                    else pnlcambio.Visibility = System.Windows.Visibility.Collapsed;
                }

            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("mostrando la licencia", ex);
                // On the lock screen, errors are only logged, so no message box appears over the
                // lock panel.
                if (op != 3) System.Windows.MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Resets the outcome every time the window loads, so a stale true cannot leak to the
            // caller.
            swactivada = false;
            switch (op)
            {
                // Mode 2 hides the import button and shows the request button.
                case 2:
                    btnactivar.Visibility = System.Windows.Visibility.Collapsed;
                    btnsoli.Visibility = System.Windows.Visibility.Visible;
                    break;
                // Lock-screen mode returns here so the normal call below, which loads the
                // snapshot, does not run.
                case 3:
                    // Ventana de arranque bloqueado: mismos datos, solo las acciones que sirven.
                    PrepararMuro();
                    mostrarLicencia(conSnapshot: false);
                    return;
            }

            mostrarLicencia();
        }

        /// <summary>
        /// Si caducó la prueba o la suscripción, la ventana de solicitud solo presenta los planes.
        /// </summary>
        private bool CaducidadConstatada
        {
            // True only for an expired demo or an expired full licence. It is passed to the
            // request window as SoloPlanes.
            get { return motivoMuro == MotivoBloqueo.DemoCaducada || motivoMuro == MotivoBloqueo.FullCaducada; }
        }

        // ================================================================
        //   MURO — la pantalla de bloqueo
        //   Se sale de él con una licencia válida o pulsando «Salir de la app».
        // ================================================================

        /// <summary>
        /// Deja la ventana preparada para el motivo por el que se ha bloqueado.
        /// </summary>
        private void PrepararMuro()
        {
            // Swaps the normal button panel for the lock-screen panel and its buttons, and hides
            // the status line that the lock texts replace.
            pnlbotones.Visibility = System.Windows.Visibility.Collapsed;
            pnlmuro.Visibility = System.Windows.Visibility.Visible;
            pnlbotonesmuro.Visibility = System.Windows.Visibility.Visible;
            lblestado.Visibility = System.Windows.Visibility.Collapsed;
            MinWidth = 560;
            Width = 560;
            // Centres the window horizontally on the primary screen, never left of 0. A 1920-wide
            // screen gives (1920 - 560) / 2 = 680. Failures are ignored and the position is left
            // as it was.
            try { Left = System.Math.Max(0, (System.Windows.SystemParameters.PrimaryScreenWidth - 560) / 2); }
            catch { }

            // Any reason other than the two expiry cases gets the generic text offering
            // activation.
            switch (motivoMuro)
            {
                case MotivoBloqueo.DemoCaducada:
                    Title = "Su prueba ha terminado";
                    lblmurotitulo.Text = "Tu periodo de prueba ha terminado";
                    lblmurotexto.Text =
                        "La prueba gratuita de este equipo ha caducado. Para seguir trabajando, elige un plan de " +
                        "suscripción; en cuanto se confirme el pago, el TPV vuelve a abrirse con todo tal y como lo dejaste.";
                    txtBtnMuroPlanes.Text = "Ver planes y suscribirse";
                    break;
                case MotivoBloqueo.FullCaducada:
                    Title = "Su suscripción ha caducado";
                    lblmurotitulo.Text = "Tu suscripción ha caducado";
                    lblmurotexto.Text =
                        "La licencia de este equipo caducó y el periodo de gracia se ha agotado. Renueva la " +
                        "suscripción para seguir trabajando; no se ha borrado nada de lo tuyo.";
                    txtBtnMuroPlanes.Text = "Ver planes y suscribirse";
                    break;
                default:
                    Title = "Licencia";
                    lblmurotitulo.Text = "Este equipo aún no tiene una licencia válida";
                    lblmurotexto.Text =
                        "No hemos podido validar la licencia de este equipo. Puedes activar tu prueba gratuita " +
                        "o elegir un plan de suscripción. Si ya has pagado, pulsa «Ya he pagado, revalidar».";
                    txtBtnMuroPlanes.Text = "Activar mi licencia";
                    break;
            }
            CargarRecuento();
        }

        /// <summary>
        /// Cuenta rápida de lo ya configurado, para que al cliente no le quede la duda de si se le ha
        /// borrado todo con la caducidad. Si la consulta falla o no hay nada, la caja se queda oculta.
        /// </summary>
        private void CargarRecuento()
        {
            try
            {
                // All three counts come back in one row because each is a subquery selected from
                // Firebird's single-row system table RDB$DATABASE. Only active sellers are counted
                // as users.
                System.Data.DataTable dt = new SQLClassFB().LoadTableQuieto(
                    "select (select count(*) from ARTICULOS) ARTS, " +
                    "       (select count(*) from VENDEDORES where ACTIVO=1) USRS, " +
                    "       (select count(*) from MESAS) MSAS from RDB$DATABASE");
                if (dt == null || dt.Rows.Count == 0) return;
                int arts = AInt(dt.Rows[0]["ARTS"]), usrs = AInt(dt.Rows[0]["USRS"]), mss = AInt(dt.Rows[0]["MSAS"]);
                // When everything is zero the box stays hidden, because there is nothing to
                // reassure the customer about.
                if (arts == 0 && usrs == 0 && mss == 0) return;
                // Each noun takes the plural unless its count is exactly 1. For example, 1
                // article, 0 tables and 2 users give "1 artículo, 0 mesas y 2 usuarios".
                lblrecuento.Text = "Todo tu trabajo sigue intacto: " + arts + " artículo" + (arts == 1 ? "" : "s") +
                    ", " + mss + " mesa" + (mss == 1 ? "" : "s") + " y " + usrs + " usuario" + (usrs == 1 ? "" : "s") +
                    ". No se ha borrado nada, te espera al activar.";
                pnlrecuento.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex) { LicenciaLog.Excepcion("muro: recuento de lo configurado", ex); }
        }

        /// <summary>
        /// Null and DBNull count as 0. Any other value goes through Convert.ToInt32.
        /// </summary>
        private static int AInt(object o)
        { return o == null || Convert.IsDBNull(o) ? 0 : Convert.ToInt32(o); }

        private void EstadoMuro(string texto)
        {
            // A null or empty text clears and collapses the status line, and any other text shows
            // it.
            lblmuroestado.Text = texto ?? "";
            lblmuroestado.Visibility = string.IsNullOrEmpty(texto) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The three lock-screen buttons are disabled while an async operation runs, so a second
        /// one cannot start. Each handler turns them back on in its finally block.
        /// </summary>
        private void HabilitarMuro(bool si)
        {
            btnmuroplanes.IsEnabled = si;
            btnmurorevalidar.IsEnabled = si;
            btnmurosalir.IsEnabled = si;
        }

        /// <summary>
        /// Único camino de pago. Se abre la ventana de solicitud y, si con ella se instala una licencia
        /// que valida, el muro se cierra solo, sin reiniciar.
        /// </summary>
        private async void btnmuroplanes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Server calls run through Task.Run so the window keeps repainting. Each await
                // resumes on the UI thread, which is where the labels are updated.
                HabilitarMuro(false);
                EstadoMuro("Conectando con el servidor de licencias…");

                var lic = new ClassLicenciaAPI();
                if (!await Task.Run(() => lic.Login_API()))
                {
                    EstadoMuro("No hay conexión con el servidor de licencias. Conecte el equipo a Internet y vuelva a intentarlo.");
                    return;
                }
                if (ParametersClass.idcomp == 0 || ParametersClass.idapp == 0)
                {
                    // When the ids are missing, the configuration is loaded again. The company is
                    // registered on the server only if that load fails and the company id is still
                    // 0.
                    bool resuelto = await Task.Run(() => lic.CargarConfigLicencia());
                    if (!resuelto && ParametersClass.idcomp == 0)
                    {
                        EstadoMuro("Registrando la empresa en el servidor…");
                        // Registration runs on the UI thread, so the window does not repaint while
                        // it works.
                        if (!WEmple2.AltaEmpresaEnServidor(lic, new SQLClassFB(), true))
                        {
                            EstadoMuro("No se pudo registrar la empresa. Revise los datos de la empresa y la conexión, y vuelva a intentarlo.");
                            return;
                        }
                    }
                }
                // The ids are checked again after the attempts above. Both must be non-zero before
                // the request window opens.
                if (ParametersClass.idcomp == 0 || ParametersClass.idapp == 0)
                {
                    EstadoMuro("No se ha podido identificar la empresa/aplicación en el servidor de licencias.");
                    return;
                }

                EstadoMuro(null);
                // After an expiry, the request window only shows the plans.
                var WndEnviarSol = new WEnviarSoliLic_xaml { SoloPlanes = CaducidadConstatada };
                WndEnviarSol.ShowDialog();

                if (WndEnviarSol.LicenciaInstalada)
                {
                    EstadoMuro("Comprobando la licencia recién instalada…");
                    // Closing with swactivada true lets the program continue without a restart.
                    // The early return skips the label refresh for a window that is already
                    // closing.
                    if (await Task.Run(() => RevalidarAhora()))
                    {
                        swactivada = true;
                        Close();
                        return;
                    }
                    EstadoMuro("Se instaló una licencia, pero todavía no valida en este equipo. " +
                               "Consulte el registro de licencia o inténtelo de nuevo.");
                }
                else if (WndEnviarSol.PagoIniciado)
                {
                    // Se ha abierto el pago en el navegador: hay que volver a revalidar cuando termine.
                    EstadoMuro("Se ha abierto el navegador para completar el pago. Cuando termine, pulse «Ya he pagado, revalidar».");
                }
                // Refreshes the labels without the snapshot whenever the lock screen stays open.
                mostrarLicencia(false);
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("muro: acción principal", ex);
                EstadoMuro("No se pudo completar la operación. Vuelva a intentarlo.");
            }
            finally
            {
                // Runs on every path, including the early returns and exceptions, so the buttons
                // never stay disabled.
                HabilitarMuro(true);
            }
        }

        private async void btnmurorevalidar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HabilitarMuro(false);
                EstadoMuro("Comprobando su licencia en el servidor…");
                // Verification runs on a pool thread. Success marks the licence as activated and
                // closes the lock screen.
                bool ok = await Task.Run(() => RevalidarAhora());
                if (ok)
                {
                    swactivada = true;      // el muro se cierra y el programa sigue, sin reiniciar
                    Close();
                }
                else
                {
                    EstadoMuro("El servidor todavía no da por activa una licencia para este equipo. Si acaba de pagar, espere un momento y vuelva a pulsar.");
                    // On failure, the lock screen stays open and its labels are refreshed from the
                    // key currently installed.
                    mostrarLicencia(false);
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("muro: revalidando", ex);
                EstadoMuro("No se pudo comprobar la licencia. Vuelva a intentarlo.");
            }
            finally
            {
                HabilitarMuro(true);
            }
        }

        /// <summary>
        /// Fuerza la verificación de la licencia y devuelve su resultado real.
        /// </summary>
        private bool RevalidarAhora()
        {
            try
            {
                // Runs the verification in the calling thread, which here is a pool thread from
                // Task.Run. It then returns the static LicenciaServicio.UltimoResultado that the
                // verification leaves behind.
                var verif = new LicenciaServicio(new SQLClassFB());
                verif.VerificarEnSegundoPlano();
                return LicenciaServicio.UltimoResultado;
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("muro: verificación forzada", ex);
                // Any exception counts as not validated, so the lock screen stays up.
                return false;
            }
        }

        /// <summary>
        /// Cierra el muro sin dar la licencia por activada.
        /// </summary>
        private void btnmurosalir_Click(object sender, RoutedEventArgs e)
        {
            // The window closes with a false outcome, so the caller treats the licence as not
            // activated.
            swactivada = false;
            this.Close();
        }

    }
}
