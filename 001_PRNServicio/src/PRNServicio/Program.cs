using System;
using System.Data;
using System.IO;
using System.Threading;
using DorriTix;

namespace PRNServicio
{
    /// <summary>
    /// Arranque del servicio de impresion: cada pocos segundos toma las ordenes de la cola
    /// TBLIMPRES e imprime sus lineas de cocina y de barra aun no enviadas, como hace
    /// WinPOSNuevo.EnviarPrepa en el TPV. Se para con Ctrl+C.
    /// </summary>
    internal static class Program
    {
        private const int IntervaloMs = 2000;

        // Las lineas de la orden @cab aun no enviadas cuyo articulo (o el articulo del que son
        // opcion) va a @destino: la misma seleccion que EnviarPrepa.
        private const string SqlLineas =
            " select oh.ORDER_NO, oh.ORDER_ID, oh.ORDER_DATE, " +
            " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
            " OH.DELIVERY_CHARGE,d.*,tb.DESCRIPCION TABLE_NAME " +
            " from VENTA_CABECERA oh " +
            "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
            "  inner  join ARTICULOS a on a.codigo = d.ITEM_ID " +
            "  left   join MESAS tb on oh.TABLE_ID = tb.ID " +
            "  where oh.ORDER_NO = @cab and d.ENV_PREP='NO' and " +
            "  a.ENVIAR_PREP = @destino " +
            "   union " +
            " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE, " +
            " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
            " OH.DELIVERY_CHARGE, d.*, tb.DESCRIPCION TABLE_NAME  " +
            "  from VENTA_CABECERA oh " +
            "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
            "  inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
            "  left  join MESAS tb on oh.TABLE_ID = tb.ID " +
            "  where oh.ORDER_NO = @cab and d.ENV_PREP='NO' and " +
            "  a.ENVIAR_PREP = @destino " +
            "  Order by 27";

        // Marca las lineas impresas como EnviarPrepa: 'A COCINA' / 'A BARRA' y lo enviado.
        private const string SqlMarcar =
            "update VENTA_DETALLE set ENV_PREP = @etiqueta, QTY_ENVIADA = QTY, DESC_ENVIADA = ITEM_DESCRIPTION " +
            "where CAB_ID = @cab and NUMBEROFITEM in (";

        private static int Main(string[] args)
        {
            SQLFBClass sqlaccfb = new SQLFBClass();
            if (!sqlaccfb.TestConexion())
            {
                Console.WriteLine("PRNServicio: no se puede conectar con la base ([Base] de " + ConfigMaquina.Ruta + ")");
                return 1;
            }
            sqlaccfb.LeerParametros();
            Console.WriteLine("PRNServicio: atendiendo la cola de impresion (Ctrl+C para parar)");

            ManualResetEvent parar = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; parar.Set(); };
            do
            {
                ProcesarCola(sqlaccfb);
            }
            while (!parar.WaitOne(IntervaloMs));
            return 0;
        }

        /// <summary>Una pasada por la cola: imprime, marca y quita cada orden.</summary>
        internal static void ProcesarCola(SQLFBClass sqlaccfb)
        {
            DataTable cola = sqlaccfb.LoadTable("select ORDENO, FECHA from TBLIMPRES order by FECHA");
            foreach (DataRow fila in cola.Rows)
            {
                int orden = Convert.ToInt32(fila["ORDENO"]);
                try
                {
                    if (ParamClass.ImpriCocina)
                        Imprimir(sqlaccfb, orden, "COCINA", "RepOrderCocina.frx", Properties.Settings.Default.ImpresoraCocina);
                    if (ParamClass.ImpriBarra)
                        Imprimir(sqlaccfb, orden, "BARRA", "RepOrderBarra.frx", Properties.Settings.Default.ImpresoraBAR);
                    sqlaccfb.BorrarDeLaCola(orden, Convert.ToDateTime(fila["FECHA"]));
                }
                catch (Exception ex)
                {
                    // La orden se queda en la cola y se reintenta en la siguiente pasada.
                    Console.WriteLine("PRNServicio: orden " + orden + ": " + ex.Message);
                }
            }
        }

        private static void Imprimir(SQLFBClass sqlaccfb, int orden, string destino, string informe, string impresora)
        {
            DataTable dt = sqlaccfb.LoadTableParams(SqlLineas, orden, destino);
            if (dt == null) throw new InvalidOperationException(ParamClass.StrMensaje);
            if (dt.Rows.Count == 0) return;

            FastReport.Report report1 = new FastReport.Report();
            report1.Load(Path.Combine(AppContext.BaseDirectory, "Reportes", informe));
            report1.SetParameterValue("Company", ParamClass.Company);
            report1.SetParameterValue("CompanyAddress", ParamClass.Address);
            report1.SetParameterValue("Phones", ParamClass.CmpyPhone1);
            report1.SetParameterValue("OrderType", TipoDeOrden(sqlaccfb, orden));
            report1.RegisterData(dt, "Table");
            report1.PrintSettings.Printer = impresora;
            report1.Print();

            int[] ordinales = new int[dt.Rows.Count];
            string lista = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ordinales[i] = Convert.ToInt32(dt.Rows[i]["NUMBEROFITEM"]);
                lista += (i == 0 ? "@n0" : ", @n" + i);
            }
            sqlaccfb.SaldarContador(SqlMarcar + lista + ")", "A " + destino, orden, ordinales);
        }

        // El rotulo del tipo de orden que pone la pantalla de venta.
        private static string TipoDeOrden(SQLFBClass sqlaccfb, int orden)
        {
            DataTable cab = sqlaccfb.LoadTable("select ORDER_TYPE from VENTA_CABECERA where ORDER_NO = " + orden.ToString());
            switch (cab.Rows.Count == 0 ? "" : cab.Rows[0]["ORDER_TYPE"].ToString().Trim())
            {
                case "1": return "BAR";
                case "2": return " PARA LA MESA";
                case "3": return "DELIVERY";
                case "4": return "COUNTER";
                case "5": return "DRIVE-THRU";
                case "6": return " PARA RECOGER";
                case "7": return "RETAIL";
                case "9": return " PARA LLEVAR ";
            }
            return "";
        }
    }
}
