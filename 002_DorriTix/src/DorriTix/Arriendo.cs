using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace DorriTix
{
    // El candado de UNA mesa: quién la tiene y si se consiguió.
    public class CandadoMesa
    {
        // El que tiene la mesa: su identidad y su nombre legible.
        public string Dueno = "";
        public string DuenoNombre = "";
        public bool Conseguido;

        // Lo que se le explica al compañero que venía.
        public string Explicacion(string mesa = null)
        {
            string quien = string.IsNullOrEmpty(DuenoNombre) ? "otro usuario" : DuenoNombre;
            if (string.IsNullOrEmpty(mesa)) return "En uso por " + quien + ".";
            return "Mesa " + mesa.Trim() + ": en uso por " + quien + ".";
        }
    }

    // El "la estoy usando" de una caja: arriendo de la mesa y latido.
    //
    // Mientras una caja esté dentro de la mesa la tiene arrendada a su nombre.
    // El latido cada 5' renueva el arriendo.
    public class ArriendoMesa : IDisposable
    {
        private const int MinutosDeLatido = 5;
        private readonly SQLClassFB _bd;
        private readonly int _mesa;          // 0 = sin mesa, no hay candado
        private readonly string _usuario;
        private DispatcherTimer _latido;
        public CandadoMesa Candado;

        public bool Conseguido
        {
            // This is false while Candado is still null, before Pedir assigns it.
            get { return Candado != null && Candado.Conseguido; }
        }

        private ArriendoMesa(SQLClassFB bd, int mesa, string usuario)
        {
            _bd = bd;
            _mesa = mesa;
            _usuario = usuario;
        }

        // La identidad de esta caja: "CAJA" + id de proceso + "-" + máquina,
        // cortada a 20 caracteres.
        private static string IdentidadDeLaCaja()
        {
            string maquina;
            // Both lookups fall back to a fixed value so an identity is always built.
            try
            {
                maquina = Environment.MachineName;
            }
            catch (Exception)
            {
                maquina = "?";
            }
            string proceso;
            try
            {
                proceso = Process.GetCurrentProcess().Id.ToString();
            }
            catch (Exception)
            {
                proceso = "0";
            }
            string identidad = "CAJA" + proceso + "-" + maquina;
            // The prefix takes "CAJA" plus the process id, so the machine name gets what is left.
            // For example, pid 4821 on "CONTABILIDAD-02" gives "CAJA4821-CONTABILIDA".
            return identidad.Length > 20 ? identidad.Substring(0, 20) : identidad;
        }

        // El nombre de la caja que se pone al arriendo de la mesa:
        // "usuario (caja N)", o sólo la caja si no hay usuario; 60 como mucho.
        private static string NombreDeLaCaja()
        {
            string caja = string.IsNullOrEmpty(ParametersClass.WorkSTName)
                ? "caja"
                : "caja " + ParametersClass.WorkSTName.Trim();
            string quien = (ParametersClass.UserName ?? "").Trim();
            string nombre = quien.Length == 0 ? caja : quien + " (" + caja + ")";
            return nombre.Length > 60 ? nombre.Substring(0, 60) : nombre;
        }

        public static ArriendoMesa Pedir(SQLClassFB bd, int mesa)
        {
            string usuario = IdentidadDeLaCaja();
            ArriendoMesa arriendo = new ArriendoMesa(bd, mesa, usuario);
            arriendo.Candado = bd.Arrendar_Mesa(mesa, usuario, NombreDeLaCaja());
            // The heartbeat only starts when the lock was obtained, so a refused request never
            // keeps renewing someone else's table.
            if (arriendo.Candado.Conseguido) arriendo.Latir();
            return arriendo;
        }

        // La mesa se busca de la orden. Si la orden no tiene mesa, el
        // candado no va.
        public static ArriendoMesa PedirParaOrden(SQLClassFB bd, int ordenId)
        {
            int mesa = bd.MesaDeLaOrden(ordenId);
            if (mesa <= 0)
            {
                // La orden no tiene mesa: no se le impide a nadie y no hay latido.
                ArriendoMesa libre = new ArriendoMesa(bd, 0, IdentidadDeLaCaja());
                // With no table, Conseguido is still true so callers go ahead, and Dispose returns
                // early because _mesa is 0.
                libre.Candado = new CandadoMesa();
                libre.Candado.Conseguido = true;
                return libre;
            }
            return Pedir(bd, mesa);
        }

        private void Latir()
        {
            _latido = new DispatcherTimer();
            _latido.Interval = TimeSpan.FromMinutes(MinutosDeLatido);
            // Each tick repeats the lease with the same identity and name; its result is not
            // checked.
            _latido.Tick += delegate { _bd.Arrendar_Mesa(_mesa, _usuario, NombreDeLaCaja()); };
            _latido.Start();
        }

        public void Dispose()
        {
            // The timer is stopped before the release so no later tick can renew a lease that has
            // already been given up.
            if (_latido != null) { _latido.Stop(); _latido = null; }
            if (_mesa <= 0) return;
            // Sólo suelta el candado quien lo consiguió.
            if (!Conseguido) return;
            _bd.Soltar_Mesa(_mesa, _usuario);
            // Tras soltar, la mesa se libera si ya no tiene órdenes.
            _bd.LiberarMesaSiNoTieneOrden(_mesa);
        }
    }
}
