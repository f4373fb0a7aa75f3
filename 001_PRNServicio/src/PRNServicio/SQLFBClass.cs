/*
 * Builds a Firebird connection string from per-machine configuration and offers helpers that run
 * queries and commands against that database. Most helpers open a fresh connection per call. The
 * overloads that take a connection and transaction instead run inside one the caller owns. Error
 * handling differs by method: some swallow failures and return null, an empty table or false,
 * while others store the message in ParamClass.StrMensaje and rethrow. LeerParametros copies the
 * company's settings row into ParamClass.
 */
using System;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using System.Data;
using DorriTix;

namespace PRNServicio
{
    class SQLFBClass
    {
        /// <summary>
        /// A field initializer runs for every new instance, so each SQLFBClass reads the machine
        /// configuration again when it is created.
        /// </summary>
        public string Strconnection = ConstruirCadenaConexion();

        static string ConstruirCadenaConexion()
        {
            // The BDTPV user setting is passed to ConfigMaquina.Leer as the default for the
            // database path.
            string rutaCaida = Properties.Settings.Default.BDTPV;
            string servidor = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1");
            string puerto = ConfigMaquina.Leer("Base", "Puerto", "3050");
            string ruta = ConfigMaquina.Leer("Base", "Ruta", rutaCaida);
            string usuario = ConfigMaquina.Leer("Base", "Usuario", "SYSDBA");
            string clave = ConfigMaquina.Leer("Base", "Clave", "masterkey");
            // Pooling=false means each Open creates a new physical connection instead of reusing
            // one from a pool.
            return "ServerType=0;DataSource=" + servidor + ";Port=" + puerto +
                   ";User=" + usuario + ";Password=" + clave +
                   ";Charset=UTF8;Packet Size=8192;Dialect=3;Pooling=false;Database=" + ruta;
        }

        public bool TestConexion()
        {
            var Connection = new FbConnection(Strconnection);
            // Any exception while opening is reported only as false.
            try { Connection.Open(); } catch (Exception) { return false; }
            Connection.Dispose();
            return true;
        }

        public DataTable LoadTable(string sql)
        {
            // Whitespace-only SQL returns null. A query that fails returns an empty table with no
            // error recorded, so callers cannot tell a failure from an empty result.
            if (sql.Trim() == string.Empty) { return null; }

            DataTable Dt = new(string.Empty);
            try
            {
                FbDataAdapter Da = new(sql, Strconnection);
                Da.Fill(Dt);
            }
            catch (Exception) { }

            return Dt;
        }

        public DataTable LoadTableParams(string sql, int idVenta, string destino)
        {
            try
            {
                using FbConnection Connection = new(Strconnection);
                Connection.Open();

                using FbCommand Command = new(sql, Connection);
                Command.Parameters.AddWithValue("@cab", idVenta);
                Command.Parameters.AddWithValue("@destino", destino);

                DataTable Dt = new();
                FbDataAdapter Da = new(Command);
                Da.Fill(Dt);
                return Dt;
            }
            catch (Exception E)
            {
                ParamClass.StrMensaje = E.Message;
                return null;
            }
        }

        public void SaldarContador(string sql, string etiqueta, int idVenta,
                                   int[] ordinales, bool repiteCab = false)
        {
            if (ordinales.Length == 0) return;

            try
            {
                using FbConnection Connection = new(Strconnection);
                Connection.Open();

                using FbCommand Command = new(sql, Connection);
                Command.Parameters.AddWithValue("@etiqueta", etiqueta);
                Command.Parameters.AddWithValue("@cab", idVenta);
                if (repiteCab) Command.Parameters.AddWithValue("@cab2", idVenta);
                for (int i = 0; i < ordinales.Length; i++)
                    Command.Parameters.AddWithValue("@n" + i, ordinales[i]);

                Command.ExecuteNonQuery();
            }
            catch (Exception E)
            {
                ParamClass.StrMensaje = E.Message;
                // The message is recorded and the exception is still rethrown, so callers must
                // handle it.
                throw;
            }
        }

        public void BorrarDeLaCola(int idVenta, DateTime fecha)
        {
            using FbConnection Connection = new(Strconnection);
            Connection.Open();
            using FbCommand Command = new("delete from TBLIMPRES where ORDENO = ? and FECHA = ?", Connection);
            Command.Parameters.AddWithValue("@ordeno", idVenta);
            Command.Parameters.AddWithValue("@fecha", fecha);
            Command.ExecuteNonQuery();
        }

        /// <summary>
        /// The caller owns the connection and transaction. Errors are swallowed, giving an empty
        /// table.
        /// </summary>
        public DataTable LoadTable(string Sql, FbConnection SqlConn, FbTransaction tran)
        {
            DataTable Dt = new();
            try
            {
                FbDataAdapter DA = new(Sql, SqlConn);
                DA.SelectCommand.Transaction = tran;
                DA.Fill(Dt);
            }
            catch (Exception) { }
            return Dt;
        }

        public bool ExeSqltran(string sql)
        {
            if (sql == null) return false;
            if (sql == string.Empty) return false;
            var Connection = new FbConnection(Strconnection);
            // Open is outside the try, so a failure to connect throws instead of returning false.
            Connection.Open();
            try
            {
                FbScript script = new(sql);
                script.Parse();
                var execute = new FbBatchExecution(Connection);
                execute.AppendSqlStatements(script);
                // The script text is split into separate statements and run as a batch. Passing
                // true makes each statement commit automatically.
                execute.Execute(true);
            }
            catch (Exception)
            {
                Connection.Close();
                return false;
            }

            Connection.Close();
            return true;
        }

        /// <summary>
        /// Commit or rollback is left to the caller, who receives the rethrown exception.
        /// </summary>
        public void ExeSql(string sql, FbConnection SqlConn, FbTransaction tran)
        {
            var Command = new FbCommand(sql, SqlConn, tran);
            try { Command.ExecuteNonQuery(); } catch (Exception E) { ParamClass.StrMensaje = E.Message; throw; }
        }

        public bool ExeSql(string sql)
        {
            using var Connection = new FbConnection(Strconnection);

            var Command = new FbCommand(sql, Connection);
            try
            {
                Connection.Open();
                Command.ExecuteNonQuery();
            }
            catch (Exception) { return false; }
            Connection.Dispose();
            return true;
        }

        /// <summary>
        /// Only the first EMPRESA row is read. If there are no rows, or a flag column is null, the
        /// exception is swallowed and ParamClass stays partly filled.
        /// </summary>
        public void LeerParametros()
        {
            try
            {
                var datos = LoadTable("Select NOMBRE,DIRECCION,TEL1,TEL2,CODIGO_POSTAL,EMAIL,CIF,  LOGIN_PIN, BARRA_HAB,COCINA_HAB,LOGO_NOM from EMPRESA");
                ParamClass.Company = datos.Rows[0]["NOMBRE"].ToString();
                ParamClass.PostCode = datos.Rows[0]["CODIGO_POSTAL"].ToString();
                ParamClass.Address = datos.Rows[0]["DIRECCION"].ToString();
                ParamClass.CmpyPhone1 = datos.Rows[0]["TEL1"].ToString();
                ParamClass.CmpEmail = datos.Rows[0]["EMAIL"].ToString();
                ParamClass.LogPin = Convert.ToBoolean(datos.Rows[0]["LOGIN_PIN"]);
                ParamClass.ImpriBarra = Convert.ToBoolean(datos.Rows[0]["BARRA_HAB"]);
                ParamClass.ImpriCocina = Convert.ToBoolean(datos.Rows[0]["COCINA_HAB"]);
                ParamClass.nomlogo = datos.Rows[0]["LOGO_NOM"].ToString();
            }
            catch (Exception)
            {
            }
        }
    }
}
