/*
 * Integration tests that run SQLClassFB against the Firebird test database, the way the program
 * uses it. Each test builds its rows from fixed ids: 990801, plus 990802 for a second order.
 * Limpiar deletes those rows before the test and again in finally, so a run that failed halfway
 * does not break the next one. Fila and Contar read single values back and fail unless the query
 * returns exactly one row. The connection tests write their own [Base] section to config.ini,
 * reload ConfigMaquina, and always rewrite the test config in finally, so later tests connect
 * normally.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>
    /// La base que crea 002_DorriTix/DB/DBTPV.sql, a través de SQLClassFB como la usa el programa:
    /// conexión, turno, cobro, albarán, mesas, PIN y guiones.
    /// Cada prueba borra sus filas; los ids 9908xx no chocan con la semilla ni con otras pruebas.
    /// </summary>
    public class BaseDatosTests
    {
        /// <summary>
        /// All five ids share the value 990801 because each lives in a different table. Orden + 1
        /// (990802) is the second order that must stay untouched.
        /// </summary>
        private const int Orden = 990801;
        private const int Mesa = 990801;
        private const int Usuario = 990801;
        private const int Articulo = 990801;
        private const int Turno = 990801;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh SQLClassFB made
        /// after the test config.ini is written.
        /// </summary>
        private readonly SQLClassFB sql;

        // SQLClassFB toma la cadena de conexión al crearse: el config.ini va antes.
        public BaseDatosTests()
        {
            ConfigPrueba.Escribir();
            sql = new SQLClassFB();
        }

        /// <summary>
        /// Both an empty result and more than one row fail the test here, not later as an index
        /// error.
        /// </summary>
        private DataRow Fila(string consulta)
        {
            DataTable dt = sql.LoadTable(consulta);
            Assert.Equal(1, dt.Rows.Count);
            return dt.Rows[0];
        }

        private int Contar(string consulta)
        {
            // Takes the first column of that single row, for count(*) queries or a lone value such
            // as OCUPADA or COD_ALBARAN.
            return Convert.ToInt32(Fila(consulta)[0]);
        }

        private static string Cabecera(int orden, int mesa)
        {
            // Builds an order header with ORDER_NO and ORDER_ID both set to orden, type '2', total
            // 12, on shift Turno. The shift-close query in Finish_Order finds it by that SHIFT_NO.
            // The trailing ";\n" lets several inserts be joined into one ExeSqltran script.
            return "insert into VENTA_CABECERA (ORDER_NO, ORDER_ID, ORDER_DATE, ORDER_TYPE, TABLE_ID, SHIFT_NO, TOTAL) values ("
                + orden + ", " + orden + ", current_timestamp, '2', " + mesa + ", " + Turno + ", 12);\n";
        }

        private static string Linea(int orden, int numero)
        {
            // Adds one line of quantity 1 to order orden. ITEM_ID is written as the text '990801',
            // and numero tells the lines of one order apart.
            return "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM) values ('CAÑA', "
                + orden + ", 1, '" + Articulo + "', " + numero + ");\n";
        }

        private void Limpiar()
        {
            // Runs as one script. Lines go before their order header, coin rows before their
            // shift, and stock and price rows before their article. Deleting rows that do not
            // exist is harmless, so it works both before and after a test.
            sql.ExeSqltran(
                "delete from VENTA_DETALLE where CAB_ID in (" + Orden + ", " + (Orden + 1) + ");\n" +
                "delete from VENTA_CABECERA where ORDER_NO in (" + Orden + ", " + (Orden + 1) + ");\n" +
                "delete from MESAS where ID = " + Mesa + ";\n" +
                "delete from VENDEDORES where CODIGO = " + Usuario + ";\n" +
                "delete from BILLETES_MONE where IDTURNO = " + Turno + ";\n" +
                "delete from SHIFTS where SHIFT_ID = " + Turno + ";\n" +
                "delete from STOCKS where CODIGODEARTICULO = '" + Articulo + "';\n" +
                "delete from TARIFAS where CODIGODEARTICULO = '" + Articulo + "';\n" +
                "delete from ARTICULOS where CODIGO = " + Articulo + ";\n");
        }

        // Escribe un [Base] a mano y prueba la conexión como el arranque; deja el config.ini de las pruebas.
        private static bool Probar(int puerto, string ruta, string clave, out string motivo)
        {
            // Writes a config.ini with only a [Base] section for the given port, path and
            // password, then rereads it. A new SQLClassFB then connects with exactly those values.
            // The finally restores the test config even if the attempt throws.
            try
            {
                File.WriteAllText(ConfigMaquina.Ruta, "[Base]\nServidor=127.0.0.1\nPuerto=" + puerto + "\nRuta=" + ruta +
                    "\nUsuario=SYSDBA\nClave=" + clave + "\n");
                ConfigMaquina.Recargar();
                return new SQLClassFB().ProbarConexion(out motivo);
            }
            finally
            {
                ConfigPrueba.Escribir();
            }
        }

        [Fact]
        public void ProbarConexion_ConLaBaseDePruebasEntraYConOtroPuertoDiceQueElEquipoNoResponde()
        {
            string motivo;
            // On success the reason comes back null.
            Assert.True(sql.ProbarConexion(out motivo));
            Assert.Null(motivo);

            // Port 0 lets the system pick a free port, and stopping the listener leaves nothing
            // there. The connection is refused, which SQLClassFB reports as a machine that does
            // not answer.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Assert.False(Probar(puerto, ConfigPrueba.RutaBase, "masterkey", out motivo));
            Assert.Equal("No se puede conectar con la base de datos en 127.0.0.1.\n\n" +
                         "Comproba que ese equipo este encendido y en la misma red.", motivo);
        }

        [Fact]
        public void ProbarConexion_DistingueLaBaseQueNoEstaDeLaClaveRechazada()
        {
            string motivo;
            string otra = Path.Combine(Path.GetDirectoryName(ConfigPrueba.RutaBase), "NO_EXISTE_990801.FDB");
            // Port 3050 answers but the file does not exist. The message says the machine responds
            // and gives the path that was searched.
            Assert.False(Probar(3050, otra, "masterkey", out motivo));
            Assert.Equal("El equipo 127.0.0.1 responde, pero ahi no esta la base de datos.\n\nSe buscaba en: " + otra, motivo);

            // Right path, wrong password: a third, distinct message about the user or password
            // being rejected.
            Assert.False(Probar(3050, ConfigPrueba.RutaBase, "no-es-la-clave", out motivo));
            Assert.Equal("El equipo 127.0.0.1 responde, pero rechaza el usuario o la contrasena de la base.", motivo);
        }

        [Fact]
        public void Turno_SeAbreConElFondoContadoYAlCerrarGuardaLoQuePasaLaVentanaDeCierre()
        {
            // Cash count for the opening: 2 × 50 + 3 × 0.50 = 101.50. The row with a null quantity
            // is left out of both the fund and the stored rows.
            DataTable desglose = new DataTable();
            desglose.Columns.Add("Cant", typeof(short));
            desglose.Columns.Add("Monto", typeof(decimal));
            desglose.Rows.Add((short)2, 50m);
            desglose.Rows.Add((short)3, 0.50m);
            desglose.Rows.Add(DBNull.Value, 20m);  // sin cantidad: no cuenta
            DateTime inicio = new DateTime(2025, 3, 1, 9, 0, 0);
            DateTime fin = new DateTime(2025, 3, 1, 17, 30, 0);

            // Returns the new shift id. That id, not the Turno constant, is what the asserts and
            // the cleanup in finally use.
            int turno = sql.Abrir_Turno(inicio, Usuario.ToString(), 1, "100", desglose);
            try
            {
                Assert.True(turno > 0);
                DataRow s = Fila("select * from SHIFTS where SHIFT_ID = " + turno);
                Assert.Equal(inicio, s["SHIFT_START"]);
                Assert.Equal(Usuario.ToString(), s["STARTED_BY"].ToString().Trim());
                Assert.Equal(1, Convert.ToInt32(s["TIENDA"]));
                Assert.Equal("100", s["CAJA"].ToString().Trim());
                Assert.Equal(101.50m, Convert.ToDecimal(s["FONDO"]));
                // Only the two rows with a quantity were stored as type 'A' opening rows.
                Assert.Equal(2, Contar("select count(*) from BILLETES_MONE where TIPO = 'A' and IDTURNO = " + turno));
                // An open shift is one whose SHIFT_END is still null.
                Assert.Equal(1, Contar("select count(*) from SHIFTS where SHIFT_END is null and SHIFT_ID = " + turno));

                // Como WcloseshiftNuevo: efectivo 120,25 + fondo 101,50 esperados, 220 contados, 180 retirados.
                Assert.True(sql.Close_Shift(fin, Usuario.ToString(), turno, 180.50m, 120.25m, 60.25m, 0m, 11, 19, 1,
                    40m, 180m, 221.75m, 120.25m, -1.75m));

                // After closing, FONDO holds 40, the fund left in the till, instead of the 101.50
                // opening fund. MONTO_REAL is 120.25 + 101.50 = 221.75. DIFERENCIA is 220 counted
                // − 221.75 = −1.75.
                s = Fila("select * from SHIFTS where SHIFT_ID = " + turno);
                Assert.Equal(fin, s["SHIFT_END"]);
                Assert.Equal(Usuario.ToString(), s["ENDED_BY"].ToString().Trim());
                Assert.Equal(180.50m, Convert.ToDecimal(s["TOTAL"]));
                Assert.Equal(120.25m, Convert.ToDecimal(s["TOTAL_EFEC"]));
                Assert.Equal(60.25m, Convert.ToDecimal(s["TOTAL_VISA"]));
                Assert.Equal(0m, Convert.ToDecimal(s["TOTAL_ALBA"]));
                Assert.Equal(11, Convert.ToInt32(s["DESDE_NRO"]));
                Assert.Equal(19, Convert.ToInt32(s["HASTA_NRO"]));
                Assert.Equal(1, Convert.ToInt32(s["CIERRE_DIA"]));
                Assert.Equal(40m, Convert.ToDecimal(s["FONDO"]));
                Assert.Equal(180m, Convert.ToDecimal(s["MONTO_RETIRO"]));
                Assert.Equal(221.75m, Convert.ToDecimal(s["MONTO_REAL"]));
                Assert.Equal(120.25m, Convert.ToDecimal(s["MONTO_TEORICO"]));
                Assert.Equal(-1.75m, Convert.ToDecimal(s["DIFERENCIA"]));
                // El historial (PCierresCaja) recupera de ahí el fondo de apertura y lo contado.
                Assert.Equal(101.50m, ArqueoCaja.FondoInicial(221.75m, 120.25m, 0m, 0m));
                // Counted cash is rebuilt as FONDO 40 + MONTO_RETIRO 180 = 220. The previous line
                // gets the opening fund back as 221.75 − 120.25 = 101.50.
                Assert.Equal(220m, ArqueoCaja.Contado(Convert.ToDecimal(s["FONDO"]), Convert.ToDecimal(s["MONTO_RETIRO"])));
                // Once closed, the shift no longer counts as open.
                Assert.Equal(0, Contar("select count(*) from SHIFTS where SHIFT_END is null and SHIFT_ID = " + turno));
            }
            finally
            {
                // Cleans up by the id Abrir_Turno returned, coin rows first and then the shift.
                sql.ExeSqltran("delete from BILLETES_MONE where IDTURNO = " + turno + ";\ndelete from SHIFTS where SHIFT_ID = " + turno + ";");
            }
        }

        [Fact]
        public void Finish_Order_DejaLaOrdenTerminadaYCobradaConSusLineasYNoTocaOtra()
        {
            Limpiar();
            try
            {
                Assert.True(sql.ExeSqltran(Cabecera(Orden, 0) + Cabecera(Orden + 1, 0) + Linea(Orden, 1) + Linea(Orden, 2) + Linea(Orden + 1, 1)));

                Assert.True(sql.Finish_Order(Orden, 0, "0", 0, "", 4, "", ""));

                DataRow c = Fila("select * from VENTA_CABECERA where ORDER_NO = " + Orden);
                Assert.Equal(1, Convert.ToInt32(c["ORDER_COMPLETED"]));
                Assert.Equal(1, Convert.ToInt32(c["PAID"]));
                Assert.Equal(0, Convert.ToInt32(c["ORDER_CANCELED"]));
                Assert.False(Convert.IsDBNull(c["ORDER_FINISH_TIME"]));
                // Both lines of the finished order are marked completed.
                Assert.Equal(2, Contar("select count(*) from VENTA_DETALLE where COMPLETED = 1 and CAB_ID = " + Orden));
                // Lo que suma el cierre del turno (WcloseshiftNuevo) la encuentra; la otra sigue abierta.
                DataTable cierre = sql.LoadTable("SELECT ORDER_NO FROM VENTA_CABECERA WHERE ORDER_COMPLETED=1  AND ORDER_CANCELED=0 and SHIFT_NO=" + Turno + " Order By ORDER_NO asc");
                // Among the test rows only Orden appears, because Orden + 1 is neither completed
                // nor paid.
                Assert.Equal(1, cierre.Rows.Count);
                Assert.Equal(Orden, Convert.ToInt32(cierre.Rows[0][0]));
                // With 0/1 flags, a sum of 0 means neither ORDER_COMPLETED nor PAID was set on the
                // other order.
                Assert.Equal(0, Contar("select ORDER_COMPLETED + PAID from VENTA_CABECERA where ORDER_NO = " + (Orden + 1)));
                Assert.Equal(0, Contar("select count(*) from VENTA_DETALLE where COMPLETED = 1 and CAB_ID = " + (Orden + 1)));
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Actualizar_TipoVenta_ElAlbaranRecibeSuNumeroUnaSolaVezYOtroTipoNinguno()
        {
            Limpiar();
            try
            {
                Assert.True(sql.ExeSqltran(Cabecera(Orden, 0) + Cabecera(Orden + 1, 0)));

                // Type "5" assigns a COD_ALBARAN number along with the customer id and name.
                Assert.True(sql.Actualizar_TipoVenta(Orden, 7, "5", "BAR PEPE"));
                DataRow c = Fila("select ORDER_TYPE, CUSTOMER_ID, CUSTOMER_NAME, COD_ALBARAN from VENTA_CABECERA where ORDER_NO = " + Orden);
                Assert.Equal("5", c["ORDER_TYPE"].ToString().Trim());
                Assert.Equal(7, Convert.ToInt32(c["CUSTOMER_ID"]));
                Assert.Equal("BAR PEPE", c["CUSTOMER_NAME"].ToString().Trim());
                int albaran = Convert.ToInt32(c["COD_ALBARAN"]);
                Assert.True(albaran > 0);

                // Repeating the same call keeps the number already given instead of taking a new
                // one.
                Assert.True(sql.Actualizar_TipoVenta(Orden, 7, "5", "BAR PEPE"));
                Assert.Equal(albaran, Contar("select COD_ALBARAN from VENTA_CABECERA where ORDER_NO = " + Orden));

                // Type "4" leaves COD_ALBARAN null.
                Assert.True(sql.Actualizar_TipoVenta(Orden + 1, 0, "4", "VARIOS"));
                Assert.True(Convert.IsDBNull(Fila("select COD_ALBARAN from VENTA_CABECERA where ORDER_NO = " + (Orden + 1))[0]));
                // Moving the order to type "5" later gives it a number greater than the first one,
                // so numbers only grow.
                Assert.True(sql.Actualizar_TipoVenta(Orden + 1, 0, "5", "VARIOS"));
                Assert.True(Contar("select COD_ALBARAN from VENTA_CABECERA where ORDER_NO = " + (Orden + 1)) > albaran);
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Tomar_Mesa_LaPrimeraVezLaTomaYLaSegundaYaEstabaOcupada()
        {
            Limpiar();
            try
            {
                // The table starts free, with OCUPADA 0.
                Assert.True(sql.ExeSqltran("insert into MESAS (ID, DESCRIPCION, AREA_ID, OCUPADA) values (" + Mesa + ", 'M-PRUEBA', 0, 0);"));

                // The return value means "was already occupied": false the first time, when it
                // takes the table and sets OCUPADA to 1, and true on the second call.
                Assert.False(sql.Tomar_Mesa(Mesa));
                Assert.Equal(1, Contar("select OCUPADA from MESAS where ID = " + Mesa));
                Assert.True(sql.Tomar_Mesa(Mesa));
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Mesa_SeArriendaSeNiegaAOtroYSeSueltaYSeLiberaCuandoNoQuedanOrdenes()
        {
            Limpiar();
            try
            {
                // The table is occupied and carries one open order, so freeing it must wait for
                // that order.
                Assert.True(sql.ExeSqltran("insert into MESAS (ID, DESCRIPCION, AREA_ID, OCUPADA) values (" + Mesa + ", 'M-PRUEBA', 0, 1);\n" +
                    Cabecera(Orden, Mesa)));
                // MesaDeLaOrden reads back the TABLE_ID stored in the header.
                Assert.Equal(Mesa, sql.MesaDeLaOrden(Orden));

                // The lease is held by a terminal id with a display name. A second terminal is
                // refused and told who holds it.
                Assert.True(sql.Arrendar_Mesa(Mesa, "CAJA1-PRUEBA", "Ana (caja 1)").Conseguido);
                CandadoMesa otro = sql.Arrendar_Mesa(Mesa, "CAJA2-PRUEBA", "Luis (caja 2)");
                Assert.False(otro.Conseguido);
                Assert.Equal("CAJA1-PRUEBA", otro.Dueno);
                Assert.Equal("Ana (caja 1)", otro.DuenoNombre);

                // Como ArriendoMesa.Dispose: suelta y libera si ya no tiene órdenes; aún tiene una abierta.
                sql.Soltar_Mesa(Mesa, "CAJA1-PRUEBA");
                // Releasing the lease works, but the table stays occupied while Orden is open.
                // CAJA2 can then lease it.
                sql.LiberarMesaSiNoTieneOrden(Mesa);
                Assert.Equal(1, Contar("select OCUPADA from MESAS where ID = " + Mesa));
                Assert.True(sql.Arrendar_Mesa(Mesa, "CAJA2-PRUEBA", "Luis (caja 2)").Conseguido);

                // After the only order is finished, release plus free sets OCUPADA to 0 and clears
                // ARRIENDO_USU.
                Assert.True(sql.Finish_Order(Orden, 0, "0", 0, "", 4, "", ""));
                sql.Soltar_Mesa(Mesa, "CAJA2-PRUEBA");
                sql.LiberarMesaSiNoTieneOrden(Mesa);
                Assert.Equal(0, Contar("select OCUPADA from MESAS where ID = " + Mesa));
                Assert.True(Convert.IsDBNull(Fila("select ARRIENDO_USU from MESAS where ID = " + Mesa)[0]));
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Mesa_SoloElDuenoRenuevaOSueltaElArriendoYUnoCaducadoLoTomaOtro()
        {
            Limpiar();
            try
            {
                Assert.True(sql.ExeSqltran("insert into MESAS (ID, DESCRIPCION, AREA_ID, OCUPADA) values (" + Mesa + ", 'M-PRUEBA', 0, 1);"));
                Assert.True(sql.Arrendar_Mesa(Mesa, "CAJA1-PRUEBA", "Ana (caja 1)").Conseguido);

                // A release from a terminal that does not hold the lease changes nothing, so CAJA2
                // is still refused.
                sql.Soltar_Mesa(Mesa, "CAJA2-PRUEBA");
                Assert.False(sql.Arrendar_Mesa(Mesa, "CAJA2-PRUEBA", "Luis (caja 2)").Conseguido);
                // The owner leasing again renews it. 10.0/1440 of a day is 10 minutes, so the new
                // end lies more than 10 minutes ahead.
                Assert.True(sql.Arrendar_Mesa(Mesa, "CAJA1-PRUEBA", "Ana (caja 1)").Conseguido);  // el latido
                Assert.Equal(1, Contar("select count(*) from MESAS where ARRIENDO_HASTA > current_timestamp + 10.0/1440 and ID = " + Mesa));

                // Una caja que se colgó sin soltar: pasados sus 15 minutos, la mesa es de quien llegue.
                Assert.True(sql.ExeSqltran("update MESAS set ARRIENDO_HASTA = current_timestamp - 1.0/1440 where ID = " + Mesa + ";"));
                // The test pushes the lease end one minute into the past (1.0/1440 of a day).
                // CAJA2 can then take it, and the former owner is refused.
                CandadoMesa otro = sql.Arrendar_Mesa(Mesa, "CAJA2-PRUEBA", "Luis (caja 2)");
                Assert.True(otro.Conseguido);
                Assert.Equal("CAJA2-PRUEBA", Fila("select ARRIENDO_USU from MESAS where ID = " + Mesa)[0].ToString().Trim());
                Assert.False(sql.Arrendar_Mesa(Mesa, "CAJA1-PRUEBA", "Ana (caja 1)").Conseguido);
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Mesa_SinBaseLaOrdenSigueComoDicenLosMetodos()
        {
            // A port with nothing listening, so no database is reachable.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            try
            {
                // The [Base] section has only a server and port, with no Ruta, Usuario or Clave.
                File.WriteAllText(ConfigMaquina.Ruta, "[Base]\nServidor=127.0.0.1\nPuerto=" + puerto + "\n");
                ConfigMaquina.Recargar();
                SQLClassFB sinBase = new SQLClassFB();
                // With no database, Tomar_Mesa answers true and Arrendar_Mesa reports success.
                // Releasing and freeing do not throw, so taking an order goes on.
                Assert.True(sinBase.Tomar_Mesa(Mesa));
                Assert.True(sinBase.Arrendar_Mesa(Mesa, "1", "ADM").Conseguido);
                sinBase.Soltar_Mesa(Mesa, "1");
                sinBase.LiberarMesaSiNoTieneOrden(Mesa);
            }
            finally
            {
                // Restores the test config for the next tests.
                ConfigPrueba.Escribir();
            }
        }

        [Fact]
        public void Pin_ElFijadoSeCompruebaYOtroNo()
        {
            Limpiar();
            try
            {
                // A seller with an empty CLAVE, so only the PIN set below can match.
                Assert.True(sql.ExeSqltran("insert into VENDEDORES (CODIGO, NOMBRE, ACTIVO, CLAVE) values (" + Usuario + ", 'PRUEBA', 1, '');"));

                // Setting a PIN leaves CLAVE empty and stores a hash in CLAVE_HASH. Only the right
                // PIN then checks true.
                sql.FijarPin(Usuario, "4321");
                Assert.True(sql.ComprobarPin(Usuario, "4321"));
                Assert.False(sql.ComprobarPin(Usuario, "1234"));
                DataRow v = Fila("select CLAVE, CLAVE_HASH from VENDEDORES where CODIGO = " + Usuario);
                Assert.Equal("", v["CLAVE"].ToString());
                Assert.True(ClaveSegura.EsHash(v["CLAVE_HASH"].ToString()));
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void Pin_ElPinEnClaroSeAceptaYPasaAHashUnoVacioNoLoCambiaYElInactivoNoEntra()
        {
            Limpiar();
            try
            {
                Assert.True(sql.ExeSqltran("insert into VENDEDORES (CODIGO, NOMBRE, ACTIVO, CLAVE) values (" + Usuario + ", 'PRUEBA', 1, '1357');"));

                // A wrong PIN fails and leaves the plain-text CLAVE '1357' as it was.
                Assert.False(sql.ComprobarPin(Usuario, "7531"));
                Assert.Equal("1357", Fila("select CLAVE from VENDEDORES where CODIGO = " + Usuario)[0].ToString());
                // The right plain-text PIN is accepted and moved to a hash: CLAVE is emptied and
                // CLAVE_HASH verifies '1357'.
                Assert.True(sql.ComprobarPin(Usuario, "1357"));
                DataRow v = Fila("select CLAVE, CLAVE_HASH from VENDEDORES where CODIGO = " + Usuario);
                Assert.Equal("", v["CLAVE"].ToString());
                Assert.True(ClaveSegura.Verificar("1357", v["CLAVE_HASH"].ToString()));

                // PConfigUsuarios llama a FijarPin al guardar aunque no se haya tecleado PIN.
                sql.FijarPin(Usuario, "");
                // An empty PIN left the stored hash unchanged, so '1357' still passes.
                Assert.True(sql.ComprobarPin(Usuario, "1357"));

                Assert.True(sql.ExeSqltran("update VENDEDORES set ACTIVO = 0 where CODIGO = " + Usuario + ";"));
                // An inactive seller is refused even with the right PIN.
                Assert.False(sql.ComprobarPin(Usuario, "1357"));
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void ExeSqltran_EjecutaTodasLasSentenciasDelGuionComoElCierreDeTurno()
        {
            Limpiar();
            try
            {
                // El guion de WcloseshiftNuevo: desglose 'C' y motivo del descuadre, con ';' y comilla en el texto.
                Assert.True(sql.ExeSqltran(
                    "insert into SHIFTS (SHIFT_ID, STARTED_BY) values (" + Turno + ", '" + Usuario + "'); \r" +
                    " insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO,TIPO) VALUES(" + Turno + ",2,50.00,'C'); \r" +
                    " insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO,TIPO) VALUES(" + Turno + ",3,0.50,'C'); \r" +
                    " update SHIFTS set MOTIVO_DESC='Faltan 2; -- lo sabe O''Brien /* x' where SHIFT_ID=" + Turno + "; \r"));

                // The script separates statements with ";" plus "\r" and spaces. A sum of 2 × 50 +
                // 3 × 0.50 = 101.5 shows both coin inserts ran.
                Assert.Equal(101.5m, Convert.ToDecimal(Fila("select sum(CANTIDAD * MONTO) from BILLETES_MONE where TIPO = 'C' and IDTURNO = " + Turno)[0]));
                Assert.Equal("Faltan 2; -- lo sabe O'Brien /* x", Fila("select MOTIVO_DESC from SHIFTS where SHIFT_ID = " + Turno)[0].ToString());
            }
            finally
            {
                Limpiar();
            }
        }

        [Fact]
        public void ExeSqltran_SiUnaSentenciaFallaNoQuedaNingunaDeLasAnteriores()
        {
            Limpiar();
            try
            {
                // La rama de error acaba en MessageBox.Show, que aquí no tiene user32.dll: lanzar
                // DllNotFoundException es la señal de que el guion falló. El segundo turno repite la clave
                // del primero: solo falla si el primero llegó a grabarse.
                string turno = "insert into SHIFTS (SHIFT_ID, STARTED_BY) values (" + Turno + ", '" + Usuario + "');\n";
                // The third statement repeats the first shift's key, so it fails only if the first
                // insert took effect. The failure surfaces as DllNotFoundException, as explained
                // above.
                Assert.Throws<DllNotFoundException>(() => sql.ExeSqltran(turno +
                    "insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO,TIPO) VALUES(" + Turno + ",2,50.00,'C');\n" + turno));

                // Neither the shift nor the coin row before the failing statement remains: the
                // whole script was undone.
                Assert.Equal(0, Contar("select count(*) from SHIFTS where SHIFT_ID = " + Turno));
                Assert.Equal(0, Contar("select count(*) from BILLETES_MONE where IDTURNO = " + Turno));
            }
            finally
            {
                Limpiar();
            }
        }
    }
}
