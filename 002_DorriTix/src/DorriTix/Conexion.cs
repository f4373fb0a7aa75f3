/*
 * Reads and writes a MySQL database whose connection string is built from ParametersClass values.
 * LoadTable and the single-argument ExeSql each open their own connection, while the overloads
 * taking a connection and transaction run inside one the caller owns. ActualizarCentral reads a
 * sale from the sqlaccfb object, builds one batch of INSERT, UPDATE and DELETE text, and hands it
 * to ExeSql(string), which runs it in a single transaction. ajustar_histo_ajuste recomputes the
 * running balances in historico_3 for an adjustment document and then rebuilds the matching stocks
 * rows; ValidarUsuario checks the cached permission table. Most failures end up as a false or null
 * return, an empty table, or a message box rather than an exception.
 */
using System;
using System.Windows;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using MySql.Data.MySqlClient;
using System.IO;
using Newtonsoft.Json;
using FirebirdSql.Data.FirebirdClient;
using System.Printing;
using System.Net.Http;

namespace DorriTix
{
    /// <summary>
    /// Methods share only the connection string and the sqlaccfb helper; each public method opens
    /// and closes its own connections unless one is passed in.
    /// </summary>
    class SQLClassMysql
    {
        Thread trsincron;
        /// <summary>
        /// Created in the constructor and created again at the start of every ActualizarCentral
        /// call; used there to read the sale header and lines and to write ERROR_SYNC rows when a
        /// sync fails.
        /// </summary>
        SQLClassFB sqlaccfb;
        public string Strconnection = "Server=" +
            DorriTix.ParametersClass.ServerCentral +
            ";Port=" +
            DorriTix.ParametersClass.puerto +
            ";Database=" +
            DorriTix.ParametersClass.BDCentral +
            "; Uid=" +
            DorriTix.ParametersClass.Usucentral +
            ";Pwd=" +
            DorriTix.ParametersClass.PassCentral +
            ";old guids=true;Convert Zero Datetime=True;Allow User Variables=True;SslMode=Required";
        public SQLClassMysql()
        {
            sqlaccfb = new SQLClassFB();  
        }

        /// <summary>
        /// MySqlHelper.EscapeString escapes quotes and backslashes so the text can sit inside a
        /// single-quoted literal; ActualizarCentral uses it on reasons, names, messages and
        /// descriptions before splicing them into SQL.
        /// </summary>
        private static string EscapeText(string value)
        {
            return MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Opens and closes a throwaway connection just to find out whether the server can be
        /// reached; any exception, including a bad connection string, turns into false.
        /// </summary>
        public bool TestConexion()
        {
            MySqlConnection Con = new MySqlConnection(Strconnection);
            try
            {
                Con.Open();
                Con.Close();
            }
            catch (Exception Ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null in two cases: sql is blank after trimming, or TestConexion fails. Otherwise
        /// it returns a table named "tblres". A query error is swallowed, so the caller then gets
        /// an empty or partly filled table, not null. sql must not be null, because Trim is called
        /// on it first. Each call opens two connections, one for the test and one for the query.
        /// </summary>
        public DataTable LoadTable(String sql)
        {
            if (sql.Trim() == "") return null;
            if (!TestConexion()) return null;
            DataTable tbl = new DataTable("tblres");
            try
            {
                using (MySqlConnection SqlConn = new MySqlConnection(Strconnection))
                {
                    using (MySqlCommand SqlCommn = new MySqlCommand(sql, SqlConn))
                    {
                        SqlCommn.CommandType = CommandType.Text;
                        // The adapter opens the still-closed connection for Fill and closes it
                        // again afterwards, so there is no explicit Open here.
                        using (MySqlDataAdapter da = new MySqlDataAdapter(SqlCommn))
                        {
                            da.Fill(tbl);
                        }
                    }
                    SqlConn.Dispose();
                }
            }
            catch (Exception Ex)
            {
            }
            return tbl;
        }
        /// <summary>
        /// Runs a query on a connection the caller has already opened, inside the caller's
        /// transaction. On error it shows the message and returns the table as it stands (usually
        /// empty) instead of throwing.
        /// </summary>
        public DataTable LoadTable(String Sql, MySqlConnection SqlConn, MySqlTransaction tran)
        {
            DataTable ResultTable = new DataTable();
            try
            {
                MySqlDataAdapter DaAdap = new MySqlDataAdapter(Sql, SqlConn);
                // Attaching the transaction makes the SELECT run inside it and see the caller's
                // uncommitted changes.
                DaAdap.SelectCommand.Transaction = tran;
                DaAdap.Fill(ResultTable);
            }
            catch (Exception ex)
            {
               MessageBox.Show("Error :" + ex.Message, "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return ResultTable;
        }
        /// <summary>
        /// Runs one statement inside the caller's transaction and does not commit; committing or
        /// rolling back is up to the caller. It returns nothing, so the only sign of failure is the
        /// message box.
        /// </summary>
        public void ExeSql(String sql, MySqlConnection SqlConn, MySqlTransaction tran)
        {
            MySqlCommand comad = new MySqlCommand(sql, SqlConn, tran);
            try
            {
                comad.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Keeps a copy of the current SetupActu.exe in the VAnterior subfolder, then overwrites
        /// SetupActu.exe with the BLOB stored in the actualizar table. Returns true once the file
        /// is written, and false with a dialog on any database or I/O error inside the try. The
        /// backup steps run before the try, so an I/O error there (for example a missing VAnterior
        /// folder) goes to the caller.
        /// </summary>
        public bool BajarActualizador()
        {
            // Bajar el actualizador
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\VAnterior\SetupActu.exe")) File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"\VAnterior\SetupActu.exe");
            // File.Copy without the overwrite flag throws if the target already exists, which is
            // why the older backup is deleted in the step above.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\SetupActu.exe")) File.Copy(AppDomain.CurrentDomain.BaseDirectory + @"\SetupActu.exe", AppDomain.CurrentDomain.BaseDirectory + @"\VAnterior\SetupActu.exe");
            uint size;
            byte[] imgBytes;
            FileStream fs;
            string FileName = AppDomain.CurrentDomain.BaseDirectory + @"\SetupActu.exe";
            MySqlConnection con = new MySqlConnection(Strconnection);
            // There is no WHERE or ORDER BY, so only the first row the server returns is used;
            // Version is selected but not read.
            String sql = "SELECT Version, Actualizador, Size  FROM actualizar ";
            MySqlCommand cmd = new MySqlCommand(sql, con);
            try
            {
                con.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // An empty table ends up in the general catch below: a dialog is shown and the
                // method returns false.
                if (!rdr.HasRows) throw new Exception("No se encuentra BLOBs para Guardar!!");
                // Reading BLOB file and put into file system
                rdr.Read();
                // Size gives the byte count to copy. For example, Size 2048 allocates a 2048-byte
                // array, GetBytes fills it from offset 0 of the Actualizador column, and exactly
                // those 2048 bytes are written.
                size = rdr.GetUInt32(rdr.GetOrdinal("Size"));
                imgBytes = new byte[size];
                rdr.GetBytes(rdr.GetOrdinal("Actualizador"), 0, imgBytes, 0, (int)size);
                // FileMode.Create truncates any existing SetupActu.exe, so after this point the
                // VAnterior copy is the only earlier version left.
                fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
                fs.Write(imgBytes, 0, (int)size);
                fs.Close();
                rdr.Close();
                con.Close();
            }
            catch (MySqlException Ex)
            {
                Wdialogmessage winfo1 = new Wdialogmessage();
                winfo1.btncancel.Visibility = Visibility.Collapsed;
                winfo1.lblok.Text = "OK";
                winfo1.lblmessage.Text = "Error " + Ex.Number.ToString() + " Descripcion:" + Ex.Message;
                winfo1.ShowDialog();
                return false;
            }
            catch (Exception Ex)
            {
                Wdialogmessage winfo1 = new Wdialogmessage();
                winfo1.btncancel.Visibility = Visibility.Collapsed;
                winfo1.lblok.Text = "OK";
                winfo1.lblmessage.Text = "Error Descripcion:" + Ex.Message;
                winfo1.ShowDialog();
                return false;
            }
            finally
            {
                // Runs on every exit path, including the returns inside the catch blocks, so the
                // connection is closed even when the reader or file step fails.
                con.Close();
            }
            return true;
        }
        /// <summary>
        /// Opens its own connection and runs the whole text, which may hold many statements
        /// separated by semicolons, as one command in one local transaction. It commits and returns
        /// true, or rolls back and returns false. Open and BeginTransaction are outside the try, so
        /// an unreachable server throws to the caller instead of returning false.
        /// </summary>
        public bool ExeSql(String sql)
        {
            MySqlConnection SqlConn = new MySqlConnection(Strconnection);
            SqlConn.Open();
            // Start a local transaction
            MySqlTransaction tran = SqlConn.BeginTransaction();
            try
            {
                MySqlCommand comad = new MySqlCommand();
                // Raises the limit from the default 30 seconds to 300, because the batches from
                // ActualizarCentral and ajustar_histo_ajuste can be long.
                comad.CommandTimeout = 300;
                comad.Connection = SqlConn;
                comad.CommandType = CommandType.Text;
                comad.CommandText = sql;
                comad.Transaction = tran;
                comad.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                return false;
            }
            SqlConn.Close();
            return true;
        }
        public bool ImportarEstadistica(int ID,int Tienda)
        {
            MySqlConnection SqlConn = new MySqlConnection(Strconnection);
            SqlConn.Open();
            // Start a local transaction
            MySqlTransaction tran = SqlConn.BeginTransaction();
            try
            {
                MySqlCommand comad = new MySqlCommand();
                comad.Connection = SqlConn;
                // Setting StoredProcedure makes CommandText a procedure name, and the two
                // parameters are bound by name to its inputs.
                comad.CommandType = CommandType.StoredProcedure;
                comad.CommandText = "FImportEstadistica";
                comad.Transaction = tran;
                comad.Parameters.AddWithValue("@NroVenta", ID);
                comad.Parameters["@NroVenta"].Direction = ParameterDirection.Input;
                comad.Parameters.AddWithValue("@Tienda", Tienda);
                comad.Parameters["@Tienda"].Direction = ParameterDirection.Input;
                comad.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                MessageBox.Show(ex.Message);
                return false;
            }
            SqlConn.Close();
            return true;
        }
        /// <summary>
        /// op chooses the change to push for order nrodoc: 1 copies a new sale and subtracts its
        /// stock, 2 rebuilds a sale that already exists, 3 marks a sale cancelled and puts its
        /// stock back, 4 copies completion, 5 copies customer fields, 6 copies ORDER_TYPE. Any
        /// other op does nothing. Each case builds a single SQL string and runs it through
        /// ExeSql(string), so the whole case commits or rolls back together. nrodoc is spliced
        /// unquoted into WHERE clauses, so it must be numeric text.
        /// </summary>
        public void ActualizarCentral(int op, String nrodoc)
        {
            // Every call gets a fresh helper; the one from the constructor is replaced.
            sqlaccfb = new SQLClassFB();
            DataTable tblpedido = null;
            var sql = "";
            try
            {
                switch (op)
                {
                    case 1://///////importacion de Ventas                                                             
                        //Cabecera
                        tblpedido = sqlaccfb.LoadTable("Select *  from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim());
                        // Numeric columns are inserted as their ToString text. Text columns are
                        // quoted, and only some of them are escaped. A null ORDER_FINISH_TIME is
                        // written as an empty quoted string; other dates use the "yyyy/MM/dd
                        // HH:mm:ss:ffff" pattern.
                        sql = "INSERT into VENTA_CABECERA (ORDER_ID ,CUSTOMER_ID ,ORDER_DATE," +
                            "TOTAL ,ORDER_TYPE ,ORDER_COMPLETED,MONEY_TAKEN, " +
                            "ORDER_NO ,CHANGE_BACK ,IS_DELETED ,TILL_ID ,ORDER_CANCELED, " +
                            "USER_ID ,PAID,ORDER_FINISH_TIME,  " +
                            "CANCELED_REASON,CUSTOMER_NAME,ORDER_EDITED , " +
                            "PAYMENT_METHOD,SURCHARGE,NETT_VALUE,DISC_VALUE,DISC_REASON, " +
                            "SHIFT_NO,EDITED_MSG,TRANS_TYPE,WS_ID ,SERVICE_CHARGE, " +
                            "RESPONSIBLE,TOTAL_TIP,CCARD_ID, GIFT_VALUE ," +
                            "CC_RAW_DATA,ACREDITO ,COD_ALBARAN,ACUENTA,NROCAJA)   VALUES(" +
                            tblpedido.Rows[0]["ORDER_ID"].ToString() + "," +
                            tblpedido.Rows[0]["CUSTOMER_ID"].ToString() + ",'" +
                            Convert.ToDateTime(tblpedido.Rows[0]["ORDER_DATE"]).ToString("yyyy/MM/dd HH:mm:ss:ffff") + "'," +
                            tblpedido.Rows[0]["TOTAL"].ToString() + ",'" +
                            tblpedido.Rows[0]["ORDER_TYPE"].ToString().Trim() + "'," +
                            tblpedido.Rows[0]["ORDER_COMPLETED"].ToString() + "," +
                            tblpedido.Rows[0]["MONEY_TAKEN"].ToString() + "," +
                            tblpedido.Rows[0]["ORDER_NO"].ToString() + "," +
                            tblpedido.Rows[0]["CHANGE_BACK"].ToString() + "," +
                            tblpedido.Rows[0]["IS_DELETED"].ToString() + "," +
                            tblpedido.Rows[0]["TILL_ID"].ToString() + "," +
                            tblpedido.Rows[0]["ORDER_CANCELED"].ToString() + "," +
                            tblpedido.Rows[0]["USER_ID"].ToString() + "," +
                            tblpedido.Rows[0]["PAID"].ToString() + ",'" +
                            (Convert.IsDBNull(tblpedido.Rows[0]["ORDER_FINISH_TIME"]) ? "" : Convert.ToDateTime(tblpedido.Rows[0]["ORDER_FINISH_TIME"]).ToString("yyyy/MM/dd HH:mm:ss:ffff")) + "','" +
                            EscapeText(tblpedido.Rows[0]["CANCELED_REASON"].ToString()) + "','" +
                            EscapeText(tblpedido.Rows[0]["CUSTOMER_NAME"].ToString().Trim()) + "'," +
                            tblpedido.Rows[0]["ORDER_EDITED"].ToString() + ",'" +
                            tblpedido.Rows[0]["PAYMENT_METHOD"].ToString().Trim() + "'," +
                            tblpedido.Rows[0]["SURCHARGE"].ToString() + "," +
                            tblpedido.Rows[0]["NETT_VALUE"].ToString() + "," +
                            tblpedido.Rows[0]["DISC_VALUE"].ToString() + ",'" +
                            EscapeText(tblpedido.Rows[0]["DISC_REASON"].ToString()) + "'," +
                            tblpedido.Rows[0]["SHIFT_NO"].ToString() + ",'" +
                            EscapeText(tblpedido.Rows[0]["EDITED_MSG"].ToString()) + "'," +
                            tblpedido.Rows[0]["TRANS_TYPE"].ToString() + "," +
                            tblpedido.Rows[0]["WS_ID"].ToString() + "," +
                            tblpedido.Rows[0]["SERVICE_CHARGE"].ToString() + "," +
                            tblpedido.Rows[0]["RESPONSIBLE"].ToString() + "," +
                            tblpedido.Rows[0]["TOTAL_TIP"].ToString() + ",'" +
                            tblpedido.Rows[0]["CCARD_ID"].ToString() + "'," +
                            tblpedido.Rows[0]["GIFT_VALUE"].ToString() + ",'" +
                            tblpedido.Rows[0]["CC_RAW_DATA"].ToString().Trim() + "'," +
                            tblpedido.Rows[0]["ACREDITO"].ToString() + "," +
                            tblpedido.Rows[0]["COD_ALBARAN"].ToString() + "," +
                            tblpedido.Rows[0]["ACUENTA"].ToString() + "," +
                            tblpedido.Rows[0]["NROCAJA"].ToString()
                            + "); ";
                        // The inner join with Articulos supplies ES_COMBO. A line whose ITEM_ID
                        // has no matching article (after trimming) is not returned, so it is
                        // neither copied nor counted against stock.
                        tblpedido = sqlaccfb.LoadTable(" select d.*,a.ES_COMBO  from  VENTA_DETALLE d" +
                            "  inner join Articulos a on TRIM(a.CODIGODEARTICULO)=TRIM(d.ITEM_ID)" +
                            "  where CAB_ID=" + nrodoc.Trim() + " order by NUMBEROFITEM ");
                        for (var i = 0; i <= tblpedido.Rows.Count - 1; i++)
                        {
                            // CAB_ID is taken from nrodoc, which matches the source lines because
                            // they were filtered on CAB_ID = nrodoc.
                            sql = sql + " INSERT INTO VENTA_DETALLE( CAB_ID ,ITEM_DESCRIPTION ,PRICE,SUB_TOTAL_D ,QTY ,SUB_TOTAL,ITEM_TYPE ," +
                                "ITEM_ID,IS_SPECIAL_OFFER,DISC_VALUE ,NETT_VALUE, DISC_REASON,NUMBEROFITEM,PAID, COMPLETED,FOOD_DRINK," +
                                "RESPON,INV_MULTIPLIER,NO_TAX,COMBOITEMS ) values(" + nrodoc.Trim() + ",'" +
                                EscapeText(tblpedido.Rows[i]["ITEM_DESCRIPTION"].ToString().Trim()) + "'," +
                                tblpedido.Rows[i]["PRICE"].ToString() + "," +
                                tblpedido.Rows[i]["SUB_TOTAL_D"].ToString() + "," +
                                tblpedido.Rows[i]["QTY"].ToString() + "," +
                                tblpedido.Rows[i]["SUB_TOTAL"].ToString() + "," +
                                tblpedido.Rows[i]["ITEM_TYPE"].ToString() + ",'" +
                                tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "'," +
                                tblpedido.Rows[i]["IS_SPECIAL_OFFER"].ToString() + "," +
                                tblpedido.Rows[i]["DISC_VALUE"].ToString() + "," +
                                tblpedido.Rows[i]["NETT_VALUE"].ToString() + ",'" +
                                EscapeText(tblpedido.Rows[i]["DISC_REASON"].ToString().Trim()) + "'," +
                                tblpedido.Rows[i]["NUMBEROFITEM"].ToString() + "," +
                                tblpedido.Rows[i]["PAID"].ToString() + "," +
                                tblpedido.Rows[i]["COMPLETED"].ToString() + "," +
                                tblpedido.Rows[i]["FOOD_DRINK"].ToString() + "," +
                                tblpedido.Rows[i]["RESPON"].ToString() + "," +
                                tblpedido.Rows[i]["INV_MULTIPLIER"].ToString() + "," +
                                tblpedido.Rows[i]["NO_TAX"].ToString() + ",'" +
                                tblpedido.Rows[i]["COMBOITEMS"].ToString().Trim() + "'" + "); ";
                            // A combo line lowers the stock of its component items instead of its
                            // own code. COMBOITEMS is split on ':' into entries of the form
                            // multiplier|code. For example, QTY 2 with COMBOITEMS "1|A01:3|B07"
                            // subtracts 2 from A01 and 6 from B07. A plain line subtracts QTY from
                            // ITEM_ID. Every update targets Almacen = ParametersClass.WorkSTID,
                            // not a value from the sale.
                            if(Convert.ToInt16(tblpedido.Rows[i]["ES_COMBO"])==1)
                            {
                                // An empty or malformed COMBOITEMS entry makes the prodcombo
                                // indexing or the decimal conversion throw. The whole case then
                                // goes to the catch and nothing is executed.
                                String[] combopro = tblpedido.Rows[i]["COMBOITEMS"].ToString().Split(':');
                                String[] prodcombo;
                                decimal cant = Convert.ToDecimal(tblpedido.Rows[i]["QTY"]);
                                for (var j=0;j<=combopro.Length-1;j++)
                                {
                                    prodcombo = combopro[j].Split('|');
                                    sql = sql + " UPDATE Stocks  set StockReal=StockReal-" + (cant * Convert.ToDecimal(prodcombo[0].Trim())).ToString() +
                                    " where RTRIM(CodigoDeArticulo)='" + prodcombo[1].Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                                }
                            }
                            else
                                sql = sql + " UPDATE Stocks  set StockReal=StockReal-" + tblpedido.Rows[i]["QTY"].ToString() +
                                " where RTRIM(CodigoDeArticulo)='" + tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                        }
                        // A false from ExeSql is turned into an exception so that the catch block
                        // logs the failure to ERROR_SYNC, just as it does for read failures.
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                    // The batch is built in this order: delete the MySQL header, insert the source
                    // header, add back the stock of the lines currently in MySQL, delete those
                    // lines, insert the source lines, then subtract their stock. For example, if
                    // MySQL has 3 of X and the source now has 1, the batch adds 3 and subtracts 1,
                    // a net change of +2.
                    case 2://///////cancelacion de Ventas/////////
                        sql = " delete from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim() + "; ";
                        tblpedido = sqlaccfb.LoadTable("Select *  from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim());
                        sql = sql + "INSERT into VENTA_CABECERA (ORDER_ID ,CUSTOMER_ID ,ORDER_DATE," +
                          "TOTAL ,ORDER_TYPE ,ORDER_COMPLETED,MONEY_TAKEN, " +
                          "ORDER_NO ,CHANGE_BACK ,IS_DELETED ,TILL_ID ,ORDER_CANCELED, " +
                          "USER_ID ,PAID,ORDER_FINISH_TIME,  " +
                          "CANCELED_REASON,CUSTOMER_NAME,ORDER_EDITED , " +
                          "PAYMENT_METHOD,SURCHARGE,NETT_VALUE,DISC_VALUE,DISC_REASON, " +
                          "SHIFT_NO,EDITED_MSG,TRANS_TYPE,WS_ID ,SERVICE_CHARGE, " +
                          "RESPONSIBLE,TOTAL_TIP,CCARD_ID, GIFT_VALUE ," +
                          "CC_RAW_DATA,ACREDITO ,COD_ALBARAN,ACUENTA,NROCAJA)   VALUES(" +
                          tblpedido.Rows[0]["ORDER_ID"].ToString() + "," +
                          tblpedido.Rows[0]["CUSTOMER_ID"].ToString() + ",'" +
                          Convert.ToDateTime(tblpedido.Rows[0]["ORDER_DATE"]).ToString("yyyy/MM/dd HH:mm:ss:ffff") + "'," +
                          tblpedido.Rows[0]["TOTAL"].ToString() + ",'" +
                          tblpedido.Rows[0]["ORDER_TYPE"].ToString().Trim() + "'," +
                          tblpedido.Rows[0]["ORDER_COMPLETED"].ToString() + "," +
                          tblpedido.Rows[0]["MONEY_TAKEN"].ToString() + "," +
                          tblpedido.Rows[0]["ORDER_NO"].ToString() + "," +
                          tblpedido.Rows[0]["CHANGE_BACK"].ToString() + "," +
                          tblpedido.Rows[0]["IS_DELETED"].ToString() + "," +
                          tblpedido.Rows[0]["TILL_ID"].ToString() + "," +
                          tblpedido.Rows[0]["ORDER_CANCELED"].ToString() + "," +
                          tblpedido.Rows[0]["USER_ID"].ToString() + "," +
                          tblpedido.Rows[0]["PAID"].ToString() + ",'" +
                          (Convert.IsDBNull(tblpedido.Rows[0]["ORDER_FINISH_TIME"]) ? "" : Convert.ToDateTime(tblpedido.Rows[0]["ORDER_FINISH_TIME"]).ToString("yyyy/MM/dd HH:mm:ss:ffff")) + "','" +
                          EscapeText(tblpedido.Rows[0]["CANCELED_REASON"].ToString()) + "','" +
                          EscapeText(tblpedido.Rows[0]["CUSTOMER_NAME"].ToString().Trim()) + "'," +
                          tblpedido.Rows[0]["ORDER_EDITED"].ToString() + ",'" +
                          tblpedido.Rows[0]["PAYMENT_METHOD"].ToString().Trim() + "'," +
                          tblpedido.Rows[0]["SURCHARGE"].ToString() + "," +
                          tblpedido.Rows[0]["NETT_VALUE"].ToString() + "," +
                          tblpedido.Rows[0]["DISC_VALUE"].ToString() + ",'" +
                          EscapeText(tblpedido.Rows[0]["DISC_REASON"].ToString()) + "'," +
                          tblpedido.Rows[0]["SHIFT_NO"].ToString() + ",'" +
                          EscapeText(tblpedido.Rows[0]["EDITED_MSG"].ToString()) + "'," +
                          tblpedido.Rows[0]["TRANS_TYPE"].ToString() + "," +
                          tblpedido.Rows[0]["WS_ID"].ToString() + "," +
                          tblpedido.Rows[0]["SERVICE_CHARGE"].ToString() + "," +
                          tblpedido.Rows[0]["RESPONSIBLE"].ToString() + "," +
                          tblpedido.Rows[0]["TOTAL_TIP"].ToString() + ",'" +
                          tblpedido.Rows[0]["CCARD_ID"].ToString() + "'," +
                          tblpedido.Rows[0]["GIFT_VALUE"].ToString() + ",'" +
                          tblpedido.Rows[0]["CC_RAW_DATA"].ToString().Trim() + "'," +
                          tblpedido.Rows[0]["ACREDITO"].ToString() + "," +
                          tblpedido.Rows[0]["COD_ALBARAN"].ToString() + "," +
                          tblpedido.Rows[0]["ACUENTA"].ToString() + "," +
                          tblpedido.Rows[0]["NROCAJA"].ToString()
                          + "); ";
                        // This read goes to MySQL through this class's LoadTable, not to sqlaccfb.
                        // It runs now, before the batch executes, so it sees the lines as they
                        // were before the delete below. A null result (no connection) throws and
                        // ends in the catch.
                        tblpedido = LoadTable(" select d.*,a.ES_COMBO  from  VENTA_DETALLE d" +
                           "  inner join Articulos a on RTRIM(a.CODIGODEARTICULO)=RTRIM(d.ITEM_ID)" +
                           "  where CAB_ID=" + nrodoc.Trim() + " order by NUMBEROFITEM ");
                        for (var i = 0; i <= tblpedido.Rows.Count - 1; i++)
                        {
                            if (Convert.ToInt16(tblpedido.Rows[i]["ES_COMBO"]) == 1)
                            {
                                String[] combopro = tblpedido.Rows[i]["COMBOITEMS"].ToString().Split(':');
                                String[] prodcombo;
                                decimal cant = Convert.ToDecimal(tblpedido.Rows[i]["QTY"]);
                                for (var j = 0; j <= combopro.Length - 1; j++)
                                {
                                    prodcombo = combopro[j].Split('|');
                                    sql = sql + " UPDATE Stocks  set StockReal=StockReal+" + (cant * Convert.ToDecimal(prodcombo[0].Trim())).ToString() +
                                    " where RTRIM(CodigoDeArticulo)='" + prodcombo[1].Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                                }
                            }
                            else
                                sql = sql + " UPDATE Stocks  set StockReal=StockReal+" + tblpedido.Rows[i]["QTY"].ToString() +
                                " where RTRIM(CodigoDeArticulo)='" + tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                        }
                        // Deleting the old lines before inserting the source lines keeps the sale
                        // from ending up with both sets.
                        sql = sql + " delete from VENTA_DETALLE where CAB_ID=" + nrodoc.Trim() + "; ";
                        tblpedido = sqlaccfb.LoadTable(" select d.*,a.ES_COMBO  from  VENTA_DETALLE d" +
                            "  inner join Articulos a on TRIM(a.CODIGODEARTICULO)=TRIM(d.ITEM_ID)" +
                            "  where CAB_ID=" + nrodoc.Trim() + " order by NUMBEROFITEM ");
                        for (var i = 0; i <= tblpedido.Rows.Count - 1; i++)
                        {
                            sql = sql + " INSERT INTO VENTA_DETALLE( CAB_ID ,ITEM_DESCRIPTION ,PRICE,SUB_TOTAL_D ,QTY ,SUB_TOTAL,ITEM_TYPE ," +
                                "ITEM_ID,IS_SPECIAL_OFFER,DISC_VALUE ,NETT_VALUE, DISC_REASON,NUMBEROFITEM,PAID, COMPLETED,FOOD_DRINK," +
                                "RESPON,INV_MULTIPLIER,NO_TAX,COMBOITEMS ) values(" + nrodoc.Trim() + ",'" +
                                EscapeText(tblpedido.Rows[i]["ITEM_DESCRIPTION"].ToString().Trim()) + "'," +
                                tblpedido.Rows[i]["PRICE"].ToString() + "," +
                                tblpedido.Rows[i]["SUB_TOTAL_D"].ToString() + "," +
                                tblpedido.Rows[i]["QTY"].ToString() + "," +
                                tblpedido.Rows[i]["SUB_TOTAL"].ToString() + "," +
                                tblpedido.Rows[i]["ITEM_TYPE"].ToString() + ",'" +
                                tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "'," +
                                tblpedido.Rows[i]["IS_SPECIAL_OFFER"].ToString() + "," +
                                tblpedido.Rows[i]["DISC_VALUE"].ToString() + "," +
                                tblpedido.Rows[i]["NETT_VALUE"].ToString() + ",'" +
                                EscapeText(tblpedido.Rows[i]["DISC_REASON"].ToString().Trim()) + "'," +
                                tblpedido.Rows[i]["NUMBEROFITEM"].ToString() + "," +
                                tblpedido.Rows[i]["PAID"].ToString() + "," +
                                tblpedido.Rows[i]["COMPLETED"].ToString() + "," +
                                tblpedido.Rows[i]["FOOD_DRINK"].ToString() + "," +
                                tblpedido.Rows[i]["RESPON"].ToString() + "," +
                                tblpedido.Rows[i]["INV_MULTIPLIER"].ToString() + "," +
                                tblpedido.Rows[i]["NO_TAX"].ToString() + ",'" +
                                tblpedido.Rows[i]["COMBOITEMS"].ToString().Trim() + "'" + "); ";
                            if (Convert.ToInt16(tblpedido.Rows[i]["ES_COMBO"]) == 1)
                            {
                                String[] combopro = tblpedido.Rows[i]["COMBOITEMS"].ToString().Split(':');
                                String[] prodcombo;
                                decimal cant = Convert.ToDecimal(tblpedido.Rows[i]["QTY"]);
                                for (var j = 0; j <= combopro.Length - 1; j++)
                                {
                                    prodcombo = combopro[j].Split('|');
                                    sql = sql + " UPDATE Stocks  set StockReal=StockReal-" + (cant * Convert.ToDecimal(prodcombo[0].Trim())).ToString() +
                                    " where RTRIM(CodigoDeArticulo)='" + prodcombo[1].Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                                }
                            }
                            else
                                sql = sql + " UPDATE Stocks  set StockReal=StockReal-" + tblpedido.Rows[i]["QTY"].ToString() +
                                " where RTRIM(CodigoDeArticulo)='" + tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                        }
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                    // Reads only the MySQL side: it flags the header ORDER_COMPLETED=1 and
                    // ORDER_CANCELED=1, and returns to stock the quantities of the sale's lines
                    // already in MySQL, using the same combo expansion but adding instead of
                    // subtracting.
                    case 3:
                        sql = " Update  VENTA_CABECERA set ORDER_COMPLETED=1,ORDER_CANCELED=1 where ORDER_NO=" + nrodoc.Trim() + "; ";
                        tblpedido = LoadTable(" select d.*,a.ES_COMBO  from  VENTA_DETALLE d" +
                            "  inner join Articulos a on TRIM(a.CODIGODEARTICULO)=TRIM(d.ITEM_ID)" +
                            "  where CAB_ID=" + nrodoc.Trim() + " order by NUMBEROFITEM ");
                        for (var i=0;i<=tblpedido.Rows.Count-1;i++)
                        {
                            if (Convert.ToInt16(tblpedido.Rows[i]["ES_COMBO"]) == 1)
                            {
                                string[] combopro = tblpedido.Rows[i]["COMBOITEMS"].ToString().Split(':');
                                String[] prodcombo;
                                decimal cant = Convert.ToDecimal(tblpedido.Rows[i]["QTY"]);
                                for (var j = 0; j <= combopro.Length - 1; j++)
                                {
                                    prodcombo = combopro[j].Split('|');
                                    sql = sql + " UPDATE Stocks  set StockReal=StockReal+" + (cant * Convert.ToDecimal(prodcombo[0].Trim())).ToString() +
                                    " where RTRIM(CodigoDeArticulo)='" + prodcombo[1].Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                                }
                            }
                            else
                            sql = sql + " UPDATE Stocks  set StockReal=StockReal+" + tblpedido.Rows[i]["QTY"].ToString() +
                                " where RTRIM(CodigoDeArticulo)='" + tblpedido.Rows[i]["ITEM_ID"].ToString().Trim() + "' and Almacen=" + ParametersClass.WorkSTID.ToString() + "; ";
                        }
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                    case 4:
                        // Only ORDER_FINISH_TIME is taken from the source; ORDER_COMPLETED and
                        // PAID are always set to 1. A null finish time makes Convert.ToDateTime
                        // throw, and the failure is logged.
                        tblpedido = sqlaccfb.LoadTable("Select *  from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim());
                        sql = " Update VENTA_CABECERA set ORDER_COMPLETED=1,ORDER_FINISH_TIME='" + Convert.ToDateTime(tblpedido.Rows[0]["ORDER_FINISH_TIME"]).ToString("yyyy/MM/dd HH:mm:ss:ffff") + "',PAID=1  Where ORDER_NO=" + nrodoc.Trim() + "; ";
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                    case 5:  //Actualizacion de venta para asociar cliente se pasa runt_no y el Order_no
                        // Copies CUSTOMER_ID, ORDER_TYPE, ACREDITO, CUSTOMER_NAME and COD_ALBARAN
                        // from the source header onto the MySQL header; lines and stock are left
                        // untouched.
                        tblpedido = sqlaccfb.LoadTable("Select *  from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim());
                        sql = " UPDATE VENTA_CABECERA  SET CUSTOMER_ID =" + tblpedido.Rows[0]["CUSTOMER_ID"].ToString() + "," +
                            "ORDER_TYPE ='" + tblpedido.Rows[0]["ORDER_TYPE"].ToString().Trim() + "'," +
                            "ACREDITO=" + tblpedido.Rows[0]["ACREDITO"].ToString() + "," +
                            "CUSTOMER_NAME='" + EscapeText(tblpedido.Rows[0]["CUSTOMER_NAME"].ToString()) + "'," +
                            "COD_ALBARAN=" + tblpedido.Rows[0]["COD_ALBARAN"].ToString() +
                            " where ORDER_NO=" + nrodoc + "; ";
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                    case 6:  //Actualizacion de venta para cambiar el tipo se pasa runt_no y el Order_no
                        // Updates ORDER_TYPE alone; nothing else on the sale is touched.
                        tblpedido = sqlaccfb.LoadTable("Select *  from  VENTA_CABECERA where ORDER_NO=" + nrodoc.Trim());
                        sql = " UPDATE VENTA_CABECERA  SET ORDER_TYPE ='" + tblpedido.Rows[0]["ORDER_TYPE"].ToString().Trim() + "' where ORDER_NO=" + nrodoc + "; ";
                        if (!ExeSql(sql)) throw new Exception("Error al sincronizar con la central");
                        break;
                }

            }
            catch (Exception Ex)
            {
                // Records op, nrodoc and the local time in ERROR_SYNC through sqlaccfb, then shows
                // the message. The exception is not rethrown, so callers cannot see that the sync
                // failed.
                sqlaccfb.ExeSql("insert into ERROR_SYNC VALUES(" + op.ToString() + ",'" + nrodoc + "','" + DateTime.Now.ToString("MM-dd-yyyy hh:mm:ss") + "')");
                MessageBox.Show(Ex.Message);
            }
        }
        /// <summary>
        /// Calls ajustar_stock_histo_doc for store tienda and adjustment nroajus. It then
        /// recomputes the running balance (subt) of every historico_3 row for each article in that
        /// adjustment, rewrites those rows, and rebuilds the article's stocks row from the subt of
        /// its latest-dated history row. An error on one article is shown and the loop moves on to
        /// the next article. The fechaRecep parameter is not read.
        /// </summary>
        public void ajustar_histo_ajuste(int tienda, int nroajus, DateTime fechaRecep)
        {
            DataTable dtstock, dtcpro;
            String cpro = "";
            String str;
            DataRow[] fila;
            int stockact = 0;
            int ingreso=0, egreso=0;
            String del = "";
            try
            {
                // The CALL goes through LoadTable, so any result set is discarded and errors are
                // swallowed; the recomputation continues either way.
                LoadTable("CALL ajustar_stock_histo_doc(" + tienda.ToString() + "," + nroajus.ToString() + ");");
                // The ORDER BY on codigo and then fecha is what the running balance depends on:
                // the rows of each article are walked oldest first.
                dtstock = LoadTable("SELECT h.* FROM historico_3 h " +
                " INNER JOIN " +
                "  detalle_consol d  " +
                "ON d.codigodearticulo = h.codigo" +
                " and d.tienda = h.tienda  WHERE d.cab_id =" + nroajus.ToString()+ " and d.tienda ="+tienda.ToString()+" order by h.codigo,h.fecha asc ");
                // This gives the list of articles to process. It is not filtered by tienda, but
                // the history rows come from dtstock, which is.
                dtcpro = LoadTable("SELECT codigodearticulo codigo,tienda from detalle_consol " +
                    " where  cab_id=" + nroajus.ToString() + " ORDER BY codigodearticulo asc ");
               for (int i = 0; i <= dtcpro.Rows.Count - 1; i++)
                {
                    try
                    {
                        cpro = dtcpro.Rows[i]["codigo"].ToString();
                        // Picks this article's rows out of the in-memory table. If there are none,
                        // str stays empty and nothing is rewritten for this article.
                        fila = dtstock.Select("codigo='" + cpro+"'");
                        stockact = 0;str = "";
                        if (fila.Length > 0)
                        {
                            // Every stored row for the article and store is deleted and then
                            // reinserted with its new subt. This works only because the deletion
                            // and the multi-row INSERT run in one ExeSql transaction.
                            str="delete from historico_3  where tienda=" + tienda.ToString() + " and codigo='" + cpro + "';\r";
                            str +="insert into historico_3(nrodoc,tienda,trans,fecha,codigo,ingreso,egreso,subt)\r Values \r";

                        }
                        for (var req = 0; req <= fila.Length - 1; req++)
                        {
                            // In an "Ajuste stocks" row, the stored ingreso is treated as the
                            // level the balance must reach. It is replaced by the difference from
                            // the running balance. For example, with a balance of 7 and ingreso 5,
                            // the difference is -2, so egreso becomes -2 and ingreso 0, and the
                            // balance after the row is 5.
                            if (fila[req]["trans"].ToString() == "Ajuste stocks")
                            {
                    
                                var newexpiration = Convert.ToInt32(fila[req]["ingreso"]) - stockact;
                                if (newexpiration < 0)
                                {
                                    fila[req]["egreso"] = newexpiration;
                                    fila[req]["ingreso"] = 0;
                                }
                                else
                                {
                                    fila[req]["egreso"] = 0;
                                    fila[req]["ingreso"] = newexpiration;

                                }
                            }
                            // A DBNull movement counts as 0, so the running balance stays the
                            // same.
                            if (!Convert.IsDBNull(fila[req]["egreso"])) egreso = Convert.ToInt32(fila[req]["egreso"]);else egreso = 0;
                            if (!Convert.IsDBNull(fila[req]["ingreso"])) ingreso = Convert.ToInt32(fila[req]["ingreso"]); else ingreso = 0;
                            // For example, ingreso 10 gives a balance of 10, then egreso -3 gives
                            // 7; each row is written with the balance after it.
                            stockact = stockact + egreso + ingreso;
                            // Only the last tuple ends in ';'; all the others end in ',', so the
                            // tuples form a single VALUES list. Dates are formatted with
                            // ParametersClass.StrFormatDateMy.
                            if (req == (fila.Length - 1))
                                str = str + " ('" + fila[req]["nrodoc"].ToString() + "'," + tienda.ToString() + ",'" + fila[req]["trans"].ToString() + "','" + Convert.ToDateTime(fila[req]["fecha"]).ToString(ParametersClass.StrFormatDateMy) + "','" + cpro + "'," + ingreso.ToString() + "," + egreso.ToString() + "," + stockact.ToString() + "); \r";
                            else
                                str = str + " ('" + fila[req]["nrodoc"].ToString() + "'," + tienda.ToString() + ",'" + fila[req]["trans"].ToString() + "','" + Convert.ToDateTime(fila[req]["fecha"]).ToString(ParametersClass.StrFormatDateMy) + "','" + cpro + "'," + ingreso.ToString() + "," + egreso.ToString() + "," + stockact.ToString() + "), \r";

                        }
                        // The result of ExeSql is not checked. If it fails, the rollback keeps the
                        // old history rows for this article.
                        if (str != "")
                            ExeSql(str);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error :" + ex.Message +"\rArticulo :"+ cpro, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                }
                //Actualizar Stock
                del = " delete s.* from stocks s "+
                " INNER JOIN " +
             " detalle_consol d  " +
             "ON d.codigodearticulo = s.CodigoDeArticulo" +
             " and d.tienda = s.Almacen  where s.Almacen =" + tienda.ToString() + " and d.cab_id =" + nroajus.ToString() + " ; "+
             "INSERT into stocks(codigodearticulo, almacen, stockreal, falla) " +
             " SELECT h.codigo,h.tienda, h.subt,0 " +
                " from historico_3 h " +
                "  INNER JOIN(SELECT  codigo, tienda, MAX(fecha) fmax from historico_3 " +
                "  where tienda = " + tienda.ToString() + "   GROUP BY codigo, tienda" +
                "  ) h1 " +
                "  on h1.tienda = h.tienda and h1.codigo = h.codigo and h1.fmax = h.fecha " +
                "  INNER JOIN " +
                "  detalle_consol d  " +
                "ON d.codigodearticulo = h.codigo and d.tienda = h.tienda " +
                "  where h.tienda =" + tienda.ToString() + "  and d.cab_id =" + nroajus.ToString() + "  ORDER BY h.codigo; ";
                // The delete and the insert run in one transaction, so a failure leaves the old
                // stocks rows in place.
                ExeSql(del);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message , "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

        }
        /// <summary>
        /// User ADM (in any letter case) is always allowed. An empty permission table denies
        /// everything, and an option with no row in the table is allowed. Otherwise OpcionActiva
        /// must be true, and op "P", "E", "N" or "C" also requires the print, edit, new or cancel
        /// flag. Any other op letter needs only the active flag.
        /// </summary>
        public bool ValidarUsuario(string NameOption, string op)
        {
            if (ParametersClass.UserName.ToUpper() == "ADM") return true;
            if (ParametersClass.tblPermisosUsu.Rows.Count == 0) return false;
            // NameOption is placed inside a quoted DataTable filter, so it is matched as a literal
            // against NombreOpcion.
            var fil = ParametersClass.tblPermisosUsu.Select("NombreOpcion='" + NameOption + "'");
            if (fil.Length == 0) return true;
            if (!Convert.ToBoolean(fil[0]["OpcionActiva"])) return false;
            switch (op)
            {
                case "P":
                    if (!Convert.ToBoolean(fil[0]["OpcionImprimir"])) return false;
                    break;
                case "E":
                    if (!Convert.ToBoolean(fil[0]["OpcionEditar"])) return false;
                    break;
                case "N":
                    if (!Convert.ToBoolean(fil[0]["OpcionNuevo"])) return false;
                    break;
                case "C":
                    if (!Convert.ToBoolean(fil[0]["OpcionCancelar"])) return false;
                    break;
            }

            return true;
        }
    }
}
