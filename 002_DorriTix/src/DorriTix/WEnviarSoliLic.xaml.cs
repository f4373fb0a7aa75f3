using System;
using System.Diagnostics;
using System.Windows;

namespace DorriTix
{
    /// <summary>
    /// Diálogo que presenta las opciones de licencia para la aplicación actual: activación de
    /// la prueba gratuita o contratación de una suscripción de pago a través de una página
    /// de pago segura que se abre en el navegador.
    /// </summary>
    public partial class WEnviarSoliLic_xaml : Window
    {
        /// <summary>
        /// Entry of the option list. EsDemo decides the action on confirm. IdPlan only matters for
        /// paid plans, and the trial uses 0.
        /// </summary>
        private sealed class ItemPlan
        {
            public bool EsDemo;
            public int IdPlan;
            public string Texto;
            /// <summary>
            /// A list control with no item template shows an object's ToString, so this is the
            /// visible label.
            /// </summary>
            public override string ToString() => Texto;
        }

        private ClassLicenciaAPI licApi;

        /// <summary>True si esta ventana acabó instalando la licencia de prueba localmente.</summary>
        public bool LicenciaInstalada { get; private set; } = false;

        /// <summary>True si se abrió el navegador para completar el pago de una suscripción.</summary>
        public bool PagoIniciado { get; private set; } = false;

        /// <summary>True si sólo debe ofrecerse la contratación completa (la prueba ya se usó/expiró).</summary>
        public bool SoloPlanes { get; set; } = false;

        /// <summary>
        /// Resultado de la comprobación de licencia que la aplicación puede pasar a esta ventana.
        /// </summary>
        public bool swactivada { get; set; } = false;
        public bool swsolicitada { get; set; } = false;
        public bool swsoliantes { get; set; } = false;
        public DateTime FechaSoli { get; set; }

        public WEnviarSoliLic_xaml()
        {
            InitializeComponent();
            licApi = new ClassLicenciaAPI();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both flags are reset on load so the caller reads only the outcome of this showing.
            LicenciaInstalada = false;
            PagoIniciado = false;
            txtEmpresa.Text = "Empresa: " + ParametersClass.Company
                + (string.IsNullOrEmpty(ParametersClass.CIF) ? "" : "     ·     CIF: " + ParametersClass.CIF);

            // Neither the trial nor the checkout can run without a server login, so the action
            // button is disabled and the list is left unfilled.
            if (!licApi.Login_API())
            {
                MessageBox.Show("No se ha podido contactar con el servidor de licencias.\r"
                    + "Compruebe la conexión a Internet e inténtelo de nuevo.",
                    "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                btngenerar.IsEnabled = false;
                return;
            }
            CargarOpciones();
        }

        /// <summary>Rellena la lista: opción de prueba (si procede) + planes de pago desde el servidor.</summary>
        private void CargarOpciones()
        {
            // Cleared first so that loading again never duplicates entries.
            lstPlanes.Items.Clear();

            // Si aún se puede ofrecer la prueba, va la primera
            if (!SoloPlanes)
            {
                // La duración de prueba se consulta al servidor; si no responde, 30 días.
                int dDemo = licApi.GetDiasDemo(ParametersClass.idapp);
                // A zero from the server is treated like no answer, e.g. 0 or -1 both show 30
                // days.
                if (dDemo <= 0) dDemo = 30;
                // The trial always goes first when offered, so the preselection below picks it.
                lstPlanes.Items.Add(new ItemPlan { EsDemo = true, IdPlan = 0,
                    Texto = "Prueba gratuita — " + dDemo + " días (sin coste)" });
            }

            System.Data.DataTable planes = licApi.GetPlanes(ParametersClass.idapp);
            // A null table adds no paid plans, but a trial entry added above still stays.
            if (planes != null)
            {
                foreach (System.Data.DataRow r in planes.Rows)
                {
                    // A null price shows as 0.00 and a null currency as EUR. nro_dias and id have
                    // no null check, and Convert.ToInt32 throws on DBNull.
                    decimal precio = r["precio"] == DBNull.Value ? 0 : Convert.ToDecimal(r["precio"]);
                    string moneda = r["moneda"] == DBNull.Value ? "EUR" : r["moneda"].ToString();
                    int dias = Convert.ToInt32(r["nro_dias"]);
                    lstPlanes.Items.Add(new ItemPlan
                    {
                        EsDemo = false,
                        IdPlan = Convert.ToInt32(r["id"]),
                        Texto = string.Format("{0} — {1:N2} {2}  ({3} días)", r["descrip"], precio, moneda, dias)
                    });
                }
            }

            // This happens when the trial is excluded (SoloPlanes) and the server returned no plan
            // rows.
            if (lstPlanes.Items.Count == 0)
            {
                txtNota.Text = "No hay ningún plan disponible para esta aplicación en este momento. "
                    + "Compruebe la conexión e inténtelo de nuevo, o contacte con soporte.";
                btngenerar.IsEnabled = false;
                return;
            }
            // The first entry is preselected so the button always has a target.
            lstPlanes.SelectedIndex = 0;
            txtNota.Text = SoloPlanes
                ? "Su periodo de prueba ya se ha consumido. Al elegir un plan se abrirá una página segura de "
                  + "Stripe para completar el pago; la licencia se activará en cuanto el pago se confirme."
                : "La prueba gratuita le da acceso inmediato. Si elige un plan de pago se abrirá una página segura "
                  + "de Stripe para completar el pago; su acceso de prueba sigue activo y la licencia completa se "
                  + "aplicará al confirmarse el pago.";
        }

        private void btncerrar_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling reports no installed license. PagoIniciado is left as it is.
            LicenciaInstalada = false;
            Close();
        }

        private void btngenerar_Click(object sender, RoutedEventArgs e)
        {
            var it = lstPlanes.SelectedItem as ItemPlan;
            if (it == null) { MessageBox.Show("Seleccione una opción.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }

            // The route depends only on EsDemo, never on IdPlan.
            if (it.EsDemo) ActivarDemo();
            else ContratarFull(it.IdPlan, it.Texto);
        }

        /// <summary>
        /// Activa la prueba gratuita: pide al servidor una licencia demo para esta huella y la
        /// guarda localmente.
        /// </summary>
        private void ActivarDemo()
        {
            string huella = HuellaEquipo.Calcular();
            string key = licApi.SolicitarLicenciaDemo(ParametersClass.idcomp, huella, Environment.MachineName,
                                                      ParametersClass.idapp, ParametersClass.idver);
            // A null or empty key means the trial was refused. Nothing is stored locally and the
            // window stays open so a paid plan can be chosen.
            if (string.IsNullOrEmpty(key))
            {
                LicenciaLog.Escribir("no se concedió licencia de prueba (idcomp=" + ParametersClass.idcomp + ", equipo=" + huella + ")");
                MessageBox.Show("El servidor no ha concedido una licencia de prueba para este equipo.\r"
                    + "Puede que esta empresa ya haya disfrutado del periodo de prueba.\r"
                    + "Puede elegir un plan de pago para continuar.",
                    "No se pudo activar la prueba", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The flag is set only after the local write returns, so it never claims a license
            // that was not stored.
            InstalarKeyLocal(key);
            LicenciaInstalada = true;
            LicenciaLog.Escribir("licencia de prueba activada para '" + ParametersClass.Company + "' (equipo " + huella + ")");
            MessageBox.Show("Su prueba gratuita ha quedado activada.", "Licencia de prueba", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        /// <summary>
        /// Contrata una suscripción de pago: si procede, activa antes la licencia de prueba local
        /// y después abre en el navegador la página de pago del plan elegido.
        /// </summary>
        private void ContratarFull(int idPlan, string descPlan)
        {
            string huella = HuellaEquipo.Calcular();

            // Arrancar la prueba/licencia local ANTES de abrir la pasarela (sin depender del pago)
            if (!SoloPlanes && !LicenciaInstalada)
            {
                string key = licApi.SolicitarLicenciaDemo(ParametersClass.idcomp, huella, Environment.MachineName,
                                                          ParametersClass.idapp, ParametersClass.idver);
                if (!string.IsNullOrEmpty(key)) { InstalarKeyLocal(key); LicenciaInstalada = true; }
            }

            string email = LeerEmailEmpresa(); // email fiscal: viaja a Stripe para el recibo/factura
            string url = licApi.CrearCheckoutSuscripcion(ParametersClass.idcomp, huella, email, Environment.MachineName,
                                                         ParametersClass.idapp, ParametersClass.idver, idPlan, ParametersClass.Company);
            if (string.IsNullOrEmpty(url))
            {
                LicenciaLog.Escribir("no se pudo abrir el checkout del plan " + idPlan + " (idcomp=" + ParametersClass.idcomp + ")");
                MessageBox.Show("No se ha podido abrir la pasarela de pago en este momento.\r"
                    + (LicenciaInstalada ? "Puede seguir usando su prueba y contratar más tarde." : "Inténtelo de nuevo más tarde."),
                    "Pago no disponible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // The window closes only when a trial is installed, so the user keeps access.
                // Otherwise it stays open to retry.
                if (LicenciaInstalada) Close();
                return;
            }

            // Abrir la página de pago en el navegador
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { LicenciaLog.Excepcion("abriendo el navegador de pago", e); }
            // This is set even if the browser failed to start, since that exception is only
            // logged.
            PagoIniciado = true;
            LicenciaLog.Escribir("checkout abierto para '" + descPlan + "' (idcomp=" + ParametersClass.idcomp + ", equipo=" + huella + ")");
            MessageBox.Show("Se ha abierto el navegador para completar el pago de:\r\r     " + descPlan
                + "\r\rSu acceso de prueba sigue activo. En cuanto se confirme el pago, su licencia completa se "
                + "activará automáticamente la próxima vez que abra la aplicación.",
                "Pago de la suscripción", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        /// <summary>Guarda una key en el FB local, asegurando antes el esquema.</summary>
        private void InstalarKeyLocal(string key)
        {
            SQLClassFB SQLFB = new SQLClassFB();
            licApi.AsegurarEsquemaLic(SQLFB);
            licApi.GuardarKeyLocal(SQLFB, key, ParametersClass.idcomp, ParametersClass.idapp, ParametersClass.idver);
        }

        /// <summary>Email fiscal de la empresa (ParametersClass o, si falta, la tabla EMPRESA).</summary>
        private string LeerEmailEmpresa()
        {
            // The value in ParametersClass wins over the table, and only the first EMPRESA row is
            // read.
            if (!string.IsNullOrEmpty(ParametersClass.CmpEmail)) return ParametersClass.CmpEmail;
            try
            {
                SQLClassFB SQLFB = new SQLClassFB();
                System.Data.DataTable dt = SQLFB.LoadTable("Select EMAIL from empresa");
                if (dt != null && dt.Rows.Count > 0 && !Convert.IsDBNull(dt.Rows[0]["EMAIL"]))
                    return dt.Rows[0]["EMAIL"].ToString();
            }
            catch (Exception e) { LicenciaLog.Excepcion("leyendo email de EMPRESA", e); }
            // An empty string is returned when no email is found or the read failed. The checkout
            // is still requested with it.
            return "";
        }
    }
}
