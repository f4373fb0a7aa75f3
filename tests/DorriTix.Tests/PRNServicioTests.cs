/*
 * Runs one pass of the print service against the Firebird test database and checks both what
 * reaches each printer and the marks left on the order's lines. Preparar inserts the test
 * articles, a five-line order and a TBLIMPRES queue row in one transaction, and keeps EMPRESA's
 * kitchen and bar switches for later. Pasada reads the parameters and processes the queue. Leer
 * and Estado then read back the text written for each printer and the sent columns of each line.
 * Each test restores EMPRESA and deletes its rows in a finally block.
 */
extern alias PRN;

using System;
using System.Data;
using System.IO;
using PRN::PRNServicio;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>
    /// El servicio de impresion (001_PRNServicio) sobre la base de pruebas: una orden en la cola
    /// TBLIMPRES con lineas de cocina y de barra, impresas con el sustituto de FastReport.
    /// </summary>
    public class PRNServicioTests
    {
        /// <summary>
        /// Used as the order number, as the CAB_ID of the lines and as the code of the first
        /// article, and Limpiar deletes everything keyed on it.
        /// </summary>
        private const int Orden = 990701;
        private const string ImpresoraCocina = "COCINA-PRUEBA";
        private const string ImpresoraBarra = "BARRA-PRUEBA";

        // SQLFBClass toma la cadena de conexión al crearse: el config.ini va antes.
        public PRNServicioTests()
        {
            ConfigPrueba.Escribir();
            // The test project's ConfigMaquina writes the file, and the service assembly's own
            // ConfigMaquina, reached through the PRN alias, is reloaded separately so it sees the
            // same test database.
            PRN::DorriTix.ConfigMaquina.Recargar();
        }

        private static string Impresion(string impresora)
        {
            // Output for each printer name is read from Impresiones/<printer>.txt next to the test
            // assembly.
            return Path.Combine(AppContext.BaseDirectory, "Impresiones", impresora + ".txt");
        }

        private static string Leer(string impresora)
        {
            // Returns "" when the printer file does not exist, so the comparisons below don't
            // throw.
            return File.Exists(Impresion(impresora)) ? File.ReadAllText(Impresion(impresora)) : "";
        }

        private static string Estado(SQLFBClass sql, int linea)
        {
            DataTable dt = sql.LoadTable("select ENV_PREP, QTY_ENVIADA, DESC_ENVIADA from VENTA_DETALLE where CAB_ID = " + Orden + " and NUMBEROFITEM = " + linea);
            DataRow r = dt.Rows[0];
            // ENV_PREP is trimmed and QTY_ENVIADA printed with "0.###" in the invariant culture,
            // so a sent quantity of 2 reads "A COCINA|2|HAMBURGUESA" and an untouched line
            // "NO|0|". Rows[0] throws if the line is missing.
            return r["ENV_PREP"].ToString().Trim() + "|" + Convert.ToDecimal(r["QTY_ENVIADA"]).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|" + r["DESC_ENVIADA"];
        }

        private static int EnCola(SQLFBClass sql)
        {
            return Convert.ToInt32(sql.LoadTable("select count(*) from TBLIMPRES where ORDENO = " + Orden).Rows[0][0]);
        }

        // Una pasada como la de Program.Main: parametros de EMPRESA leidos al arrancar y la cola procesada.
        private static void Pasada(SQLFBClass sql)
        {
            // Reads the EMPRESA parameters after Preparar has changed them, so the COCINA_HAB and
            // BARRA_HAB values being tested apply to this pass.
            sql.LeerParametros();
            Program.ProcesarCola(sql);
        }

        // Crea la orden con sus articulos y la pone en la cola; deja EMPRESA con cocina y barra como se pide.
        // Devuelve lo que EMPRESA tenia, para restaurarlo.
        private static string Preparar(SQLFBClass sql, int cocinaHab, int barraHab)
        {
            PRN::PRNServicio.Properties.Settings.Default.ImpresoraCocina = ImpresoraCocina;
            PRN::PRNServicio.Properties.Settings.Default.ImpresoraBAR = ImpresoraBarra;
            // File.Delete throws when the directory is missing but not when only the file is, so
            // the folder is created first and then any output from an earlier run is removed.
            Directory.CreateDirectory(Path.GetDirectoryName(Impresion(ImpresoraCocina)));
            File.Delete(Impresion(ImpresoraCocina));
            File.Delete(Impresion(ImpresoraBarra));

            // Clears rows left by an interrupted run so the inserts below do not collide with
            // them.
            Limpiar(sql, null);
            DataRow empresa = sql.LoadTable("select COCINA_HAB, BARRA_HAB from EMPRESA").Rows[0];
            // Built before the update so the finally block of each test can put EMPRESA back as it
            // was.
            string antes = "update EMPRESA set COCINA_HAB = " + empresa["COCINA_HAB"] + ", BARRA_HAB = " + empresa["BARRA_HAB"] + ";";
            // All inserts and the EMPRESA update run in one transaction, and the assert stops the
            // test if ExeSqltran reports failure.
            Assert.True(sql.ExeSqltran(
                "update EMPRESA set COCINA_HAB = " + cocinaHab + ", BARRA_HAB = " + barraHab + ";\n" +
                "insert into ARTICULOS (CODIGO, DESCRIPCION, ENVIAR_PREP) values (990701, 'HAMBURGUESA', 'COCINA');\n" +
                "insert into ARTICULOS (CODIGO, DESCRIPCION, ENVIAR_PREP) values (990702, 'CAÑA', 'BARRA');\n" +
                "insert into ARTICULOS (CODIGO, DESCRIPCION, ENVIAR_PREP) values (990703, 'PAN', '');\n" +
                "insert into VENTA_CABECERA (ORDER_NO, ORDER_ID, ORDER_DATE, ORDER_TYPE, CUSTOMER_NAME, TOTAL) values (" + Orden + ", " + Orden + ", current_timestamp, '2', 'PEPE', 12);\n" +
                // 1 cocina, 2 su modificador (va con su articulo), 3 barra, 4 a ningun sitio, 5 cocina ya enviada.
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM) values ('HAMBURGUESA', " + Orden + ", 2, '990701', 1);\n" +
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM, SUBOP_OF) values ('SIN CEBOLLA', " + Orden + ", 1, '0', 2, 990701);\n" +
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM) values ('CAÑA', " + Orden + ", 3, '990702', 3);\n" +
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM) values ('PAN', " + Orden + ", 1, '990703', 4);\n" +
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM, ENV_PREP, QTY_ENVIADA, DESC_ENVIADA) values ('HAMBURGUESA PRIMERA', " + Orden + ", 1, '990701', 5, 'A COCINA', 1, 'HAMBURGUESA PRIMERA');\n" +
                "insert into TBLIMPRES (ORDENO, FECHA) values (" + Orden + ", current_timestamp);\n"));
            return antes;
        }

        private static void Limpiar(SQLFBClass sql, string empresa)
        {
            // Queue, lines and header of the order go first, then the tariffs and the test
            // articles, and last the optional EMPRESA restore; the result is not checked.
            sql.ExeSqltran(
                "delete from TBLIMPRES where ORDENO = " + Orden + ";\n" +
                "delete from VENTA_DETALLE where CAB_ID = " + Orden + ";\n" +
                "delete from VENTA_CABECERA where ORDER_NO = " + Orden + ";\n" +
                "delete from TARIFAS where CODIGODEARTICULO in ('990701', '990702', '990703');\n" +
                "delete from ARTICULOS where CODIGO in (990701, 990702, 990703);\n" +
                (empresa ?? ""));
        }

        [Fact]
        public void OrdenEnCola_ImprimeCocinaYBarraMarcaLasLineasYSaleDeLaCola()
        {
            SQLFBClass sql = new SQLFBClass();
            string empresa = Preparar(sql, 1, 1);
            try
            {
                Pasada(sql);

                string cocina = Leer(ImpresoraCocina);
                Assert.Contains("Informe: RepOrderCocina", cocina);
                Assert.Contains("Impresora: " + ImpresoraCocina, cocina);
                Assert.Contains("OrderType =  PARA LA MESA", cocina);
                Assert.Contains("Datos Table (2 filas):", cocina);
                Assert.Contains("| HAMBURGUESA |", cocina);
                Assert.Contains("| SIN CEBOLLA |", cocina);
                Assert.DoesNotContain("CAÑA", cocina);
                Assert.DoesNotContain("HAMBURGUESA PRIMERA", cocina);

                string barra = Leer(ImpresoraBarra);
                Assert.Contains("Informe: RepOrderBarra", barra);
                Assert.Contains("Datos Table (1 filas):", barra);
                Assert.Contains("| CAÑA |", barra);

                Assert.Equal("A COCINA|2|HAMBURGUESA", Estado(sql, 1));
                Assert.Equal("A COCINA|1|SIN CEBOLLA", Estado(sql, 2));
                Assert.Equal("A BARRA|3|CAÑA", Estado(sql, 3));
                // PAN has an empty ENVIAR_PREP, so its line stays unmarked.
                Assert.Equal("NO|0|", Estado(sql, 4));
                Assert.Equal(0, EnCola(sql));

                // La misma orden otra vez en la cola: ya no queda nada por enviar.
                Assert.True(sql.ExeSqltran("insert into TBLIMPRES (ORDENO, FECHA) values (" + Orden + ", current_timestamp);"));
                Pasada(sql);
                // Unchanged files show that nothing was printed for lines already marked, while
                // the repeated queue row is still consumed.
                Assert.Equal(cocina, Leer(ImpresoraCocina));
                Assert.Equal(barra, Leer(ImpresoraBarra));
                Assert.Equal(0, EnCola(sql));
            }
            finally
            {
                Limpiar(sql, empresa);
            }
        }

        [Fact]
        public void CocinaApagadaEnEmpresa_NoImprimeNiMarcaLaCocina()
        {
            SQLFBClass sql = new SQLFBClass();
            string empresa = Preparar(sql, 0, 1);
            try
            {
                Pasada(sql);

                // With COCINA_HAB at 0 no kitchen file is written and the kitchen lines stay
                // unmarked, while the bar still prints.
                Assert.False(File.Exists(Impresion(ImpresoraCocina)));
                Assert.Equal("NO|0|", Estado(sql, 1));
                Assert.Equal("NO|0|", Estado(sql, 2));
                Assert.Contains("| CAÑA |", Leer(ImpresoraBarra));
                Assert.Equal("A BARRA|3|CAÑA", Estado(sql, 3));
                Assert.Equal(0, EnCola(sql));
            }
            finally
            {
                Limpiar(sql, empresa);
            }
        }
    }
}
