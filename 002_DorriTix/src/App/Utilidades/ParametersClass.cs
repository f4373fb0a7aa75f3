/*
 * Holds process-wide mutable state as public static fields on one static class: company details,
 * terminal and printer settings, session and permission data, license flags, central-server
 * connection values and update and integration parameters. Any code can read or write these fields
 * directly, and nothing synchronizes access. The field initializers run in text order when the
 * class is first touched, and several of them read configuration through ConfigMaquina.Leer and
 * ConfiguracionLicencia or query the screen and the current process at that moment. An exception
 * in any of those calls would surface as a TypeInitializationException on first use of any member.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DorriTix
{
    public static class ParametersClass
    {
        public static bool UseTables = true;
        public static bool CajaPreventa = false;
        public static bool TerminarPreventa = true;

        /// <summary>
        /// Company identity fields have no initializer, so they stay null until some code assigns
        /// them; callers that concatenate or compare them should expect null.
        /// </summary>
        public static string Empresa;
        public static string Contacto;
        public static string Company;
        public static string Address;
        public static string CodigoPostal;
        public static string Poblacion;
        public static string CIF;
       
        public static string SerieVentas;
        public static string CmpEmail;
        public static string CmpEPass;
        public static string CmpTargetEmail;
        public static string SMTPServer;
        public static string SMTPPort;
        public static string CmpyPhone1;
        public static string CmpyPhone2;
        public static string PostCode;

        public static string PortCom;
        public static string PortComD;
        public static int NoPortComD;
        public static string ScanDefaut;
        public static string ComPortCardRW;

        /// <summary>
        /// Surcharge, tax and fee values are decimal, so money arithmetic on them avoids binary
        /// floating-point rounding.
        /// </summary>
        public static bool UsePaymetMethod;
        public static decimal PercentSurcharge;
        public static decimal SurchargeCCBar;
        public static decimal Tax;
        public static int CliAsoID;
        public static decimal ServiceFeeBar = 0;

     
        public static int NbShift;
        public static DateTime DateShift;
        public static string BaudCom;
        public static string UserName;
        public static int WorkSTID;
        public static string WorkSTName;
        public static string CodTarifa;
        public static string CajaID;
        public static string Serie;
        public static string WebUrl;
        public static string NombreCaja;

        public static decimal CCAmountRequest;
        public static string CCUserName;
        public static string CCPassword;
        public static string CCCustName;

        /// <summary>
        /// Printer names start as empty strings rather than null, so string checks on them need no
        /// null guard before they are set.
        /// </summary>
        public static string prnReceipt = "";
        public static string prnNormal = "";
        public static string prnBarra = "";
        public static string prnCocina = "";

        public static decimal ResetPointOn;
        public static decimal DiscountPercent;
        public static DateTime StartTime;
        public static DateTime EndTime;
        public static bool cnnReal;
        public static bool Logged;
        public static bool LogPin;
        public static bool SendAlertStock = false;
        public static bool ImpriBarra;
        public static bool ImpriCocina;
        public static bool ShiftOpened = false;
        public static string UserID = "";
        public static int NroPermits = 0;
        public static int PermittedAge = 0;
        /// <summary>
        /// NroPermits is declared and initialized above this line, so the list is created with
        /// capacity 0; that is only an initial size, and the list still grows as permits are added.
        /// </summary>
        public static List<Object> ArrayPermits = new List<object>(NroPermits);
        public static DataTable tblPermitsUser = new DataTable();
        public static int CurrentIdEntry = 0;    

        /// <summary>
        /// Version strings start empty rather than null.
        /// </summary>
        public static string VersionTPV = "";
        public static string NuevaVersionTPV = "";
        public static bool ActualizadorDes = false;

        public static string nomlogo;
        public static bool isDemo = false;

        // ===== Control de caja – Permisos mínimos =====
        public const string PERM_ADMIN = "ADMIN_ENTRAR";

        // Configuración
        public const string PERM_CFG_EMPRESA = "CFG_EMPRESA";
        /// <summary>
        /// All permission codes are upper-case. TienePermiso trims and upper-cases the requested
        /// code before looking it up in Permisos with the set's default case-sensitive comparison,
        /// so " caja_abrir " matches only if "CAJA_ABRIR" was loaded into the set; a null code
        /// returns false.
        /// </summary>
        public const string PERM_CFG_USUARIOS = "CFG_USUARIOS";

        // Caja
        public const string PERM_CAJA_ABRIR = "CAJA_ABRIR";
        public const string PERM_CAJA_CERRAR = "CAJA_CERRAR";
        public const string PERM_CAJA_MOVS = "CAJA_MOVIMIENTOS";
        public const string PERM_VER_DESCUADRE = "CAJA_VER_DESCUADRE";
        public const string PERM_HISTORIAL = "CAJA_HISTORIAL";

        // Ventas
        public const string PERM_DESCUENTO = "VENTA_DESCUENTO";
        public const string PERM_ANULAR = "VENTA_ANULAR";

        // Cargados al iniciar sesión
        public static readonly HashSet<string> Permisos = new HashSet<string>();

        // ¿el usuario logueado tiene este permiso? (el código se compara en mayúsculas)
        public static bool TienePermiso(string codigo)
            => codigo != null && Permisos.Contains(codigo.Trim().ToUpper());
        /// <summary>
        /// Strconnection has no initializer, so it stays null until assigned.
        /// </summary>
        public static string Strconnection;
        public static int Sincronizar;

        public static bool swApagar;
        public static int TiendaUSU;
        public static bool swRecFrioAct;
        public static decimal RecFrio;
        /// <summary>
        /// Cash-count settings default to arqueo enabled with zero fixed float, zero mismatch
        /// tolerance and zero withdrawal authorization amount.
        /// </summary>
        public static bool ArqueoHabilitado = true;
        public static decimal FondoFijo = 0;
        public static decimal ToleranciaDescuadre = 0;
        public static decimal RetiroAutoriza = 0;
        public static int RolId = 0;
        public static string RolNombre = "";


        /// <summary>
        /// License state fields start at their type defaults (false, null, zero, DateTime.MinValue)
        /// until a license check fills them.
        /// </summary>
        public static string TipoLicencia;
        public static bool EsDemo;
        public static bool ActualizarApp;
        public static bool LicenciaActiva;
        public static DateTime FechaFinLic;
        public static int idapp;//para actualizar
        public static int idver;//para actualizar
        public static int idcomp;
        public static string Mac;
        public static string ServerName = @"203.0.113.10\MSSQLBRAVO";
        public static bool EsServerLocal = false;

        public static bool Logueado = false;

        //Formato de las fechas en mySQL y en C# DateTime
        public static string StrFormatDate = "MM-dd-yyyy HH:mm:ss";
        /// <summary>
        /// Both formats put the month before the day and use a 24-hour clock; the second drops the
        /// time part.
        /// </summary>
        public static string StrFormatDate2 = "MM-dd-yyyy";


        /// <summary>
        /// Each central-server value is read once, at class initialization; the third argument is
        /// the fallback when the configuration has no entry, and later configuration changes are
        /// not seen unless code reassigns the field.
        /// </summary>
        public static string ServerCentral = ConfigMaquina.Leer("Central", "Servidor", "203.0.113.20");
        public static string BDCentral = ConfigMaquina.Leer("Central", "Base", "bd_central");
        public static string Usucentral = ConfigMaquina.Leer("Central", "Usuario", "admin");
        public static string PassCentral = ConfigMaquina.Leer("Central", "Clave", "<CENTRAL_PASSWORD>");
        public static string puerto = ConfigMaquina.Leer("Central", "Puerto", "10271");

       
        /// <summary>
        /// These formats put the year first with slash separators, unlike StrFormatDate, so the two
        /// families are not interchangeable when building or parsing date strings.
        /// </summary>
        public static string StrFormatDateMy = "yyyy/MM/dd HH:mm:ss";
        public static string StrFormatDateMy2 = "yyyy/MM/dd";

        //Resolucion Pantalla
        public static double ResWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
        /// <summary>
        /// Screen size comes from WPF SystemParameters at class initialization, so a later
        /// resolution change is not reflected here.
        /// </summary>
        public static double ResHeigth = System.Windows.SystemParameters.PrimaryScreenHeight;

        //Modulo de mantenimiento
        public static int opmodule = 0;//para saber si se esta en el modulo de mantenimiento

        //Sincronizacion con BD Central
        public static bool swSincroCentral = false;
        public static string MsgSincroCentral = "";

        //Sincronizacion de caja en el server central
        public static bool swEnviarPedidos = false;
        /// <summary>
        /// Both synchronization switches start off; nothing in this class turns them on.
        /// </summary>
        public static bool swConsolidar = false;

        public static string StrMensaje = "";
        public static System.Data.DataTable tblDetallePedido = null;
        public static System.Data.DataTable tblTiendas = null;

        /// <summary>
        /// These tables start null, unlike tblPermitsUser, so callers must check before reading
        /// rows.
        /// </summary>
        public static System.Data.DataTable tblPermisosUsu = null;

        //Para Actualizar la app
        public static string TPVersion = "";
        public static string desapp = "TPV Hosteleria";
        public static string desver = "AUTONOMA";
        /// <summary>
        /// The update URL, like LicenciaModoSuave below, is computed by a ConfiguracionLicencia
        /// call during class initialization.
        /// </summary>
        public static string URL = ConfiguracionLicencia.LeerUrl();
        public static string userApi = "usuario@tiendas.example";
        public static string pwdApi = "<API_PASSWORD>";
        public static string token = "";

        // ===== Licencia =====
        public static int DiasGraciaLicencia = 7;
        /// <summary>
        /// Grace periods are counted in days, and HorasEntreVerificaciones is a double, so
        /// fractional hours are possible.
        /// </summary>
        public static int DiasGraciaCaducidad = 7;
        public static double HorasEntreVerificaciones = 12;
        public static bool LicenciaModoSuave = ConfiguracionLicencia.LeerModoSuave();

        // ===== USAR RUTINAS V2 (Flip de feature flag) =====
        public static bool UsarWPrinNuevo = true;

        // ===== USAR WINPOS V2 (Flip de feature flag) =====
        public static bool UsarWinPOSNuevo = true;

        // ===== Integración de reservas =====
        // URL pública del API de reservas.
        public static string URLReservas = "https://api-reservas.example";
        // API_KEY compartida del API de reservas.
        public static string ApiKeyReservas = "";
        // Id de sala (Barra) en el servicio de reservas.
        public static int ReservasLocalId = 0;
        // Cursor incremental de cambios de disponibilidad.
        public static string ReservasLastSync = "0";

        // ===== Panel de gestión =====
        // URL del servicio del panel.
        public static string URLPanel = "";
        // API_KEY del panel.
        public static string ApiKeyPanel = "";

        /// <summary>
        /// Directory of the running process's executable, taken from its main module path when the
        /// class is initialized.
        /// </summary>
        public static string pathapp = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

    }
}
