/*
 * Builds ADO.NET objects through provider factories for the DefaultDb connection string, so the
 * same SQL Server-style query text can also run on Oracle or MySQL. Each helper looks up the
 * connection string and provider again, and the command and parameter helpers rewrite parameter
 * markers and some syntax to suit the provider. The execute helpers build their command through
 * DbCommandCreate and open and close their own connection unless one is passed in. They log a
 * DbException through Event and return -1, "" or null instead of throwing it. The conversion
 * helpers turn text into boxed values or null, and DbCommandNullValues then turns nulls into
 * DBNull before a command runs.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RenroRex.Utils
{
    public class Database
    {
        // Matches where an AS is not the one inside CAST( ... ), which names the target type and stays.
        private const string OutsideCast = @"(?<!(?i:CAST)\s*\((?:[^()]|\([^()]*\))*)";

        public Database()
        {

        }

        /// <summary>
        /// Returns a connection that is configured but not opened; the caller opens and closes it.
        /// A missing DefaultDb entry makes cfg null, and the next line throws.
        /// </summary>
        public static DbConnection DbConnectionCreate()
        {
            DbConnection conn = null;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            conn = factory.CreateConnection();
            conn.ConnectionString = cfg.ConnectionString;

            return conn;
        }

        /// <summary>
        /// Same as DbConnectionCreate, but the connection is already open, and the caller is
        /// responsible for closing it.
        /// </summary>
        public static DbConnection DbConnectionOpen()
        {
            DbConnection conn = null;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            conn = factory.CreateConnection();
            conn.ConnectionString = cfg.ConnectionString;
            conn.Open();

            return conn;
        }

        /// <summary>
        /// The adapter has no commands or connection yet; callers set SelectCommand themselves.
        /// </summary>
        public static DbDataAdapter DbDataAdapterCreate()
        {
            DbDataAdapter adapter;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            adapter = factory.CreateDataAdapter();

            return adapter;
        }

        /// <summary>
        /// Returns a bare command with no text, no connection and no SQL rewriting; the overload
        /// below handles query text.
        /// </summary>
        public static DbCommand DbCommandCreate()
        {
            DbCommand cmd;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            cmd = factory.CreateCommand();

            return cmd;
        }

        /// <summary>
        /// Query text is written in SQL Server style and rewritten by plain text replacement, so
        /// string literals are changed too. For Oracle, '@' becomes ':' and '+' next to a quote
        /// becomes '||'. The AS aliases are dropped in the four spellings listed; the AS inside CAST stays.
        /// </summary>
        public static DbCommand DbCommandCreate(DbConnection conn, string sql)
        {
            DbCommand cmd;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            cmd = factory.CreateCommand();

            // Oracle is recognised by either provider name, or by a connection string containing
            // OraOLEDB; that Contains check is case-sensitive.
            if (cfg.ProviderName == "System.Data.OracleClient" ||
                    cfg.ProviderName == "Oracle.DataAccess.Client" ||
                    cfg.ConnectionString.Contains("OraOLEDB"))
            {
                // Every '@' becomes ':', so a parameter name like @id becomes :id, matching the
                // names DbParameterAdd produces.
                sql = sql.Replace('@', ':');
                sql = sql.Replace("+'", "||'");
                sql = sql.Replace("'+", "'||");
                sql = sql.Replace("' +", "' ||");
                sql = sql.Replace("+ '", "|| '");
                // Example: "SELECT CAST(x AS int) AS n FROM t" becomes "SELECT CAST(x AS int) n
                // FROM t". The first AS follows CAST( with no closing parenthesis yet, so the
                // lookbehind blocks it. The second follows the closing parenthesis and is
                // replaced, with both of its spaces, by one space. Four calls are needed because
                // no IgnoreCase option is given.
                sql = Regex.Replace(sql, OutsideCast + " AS ", " ");
                sql = Regex.Replace(sql, OutsideCast + " as ", " ");
                sql = Regex.Replace(sql, OutsideCast + " As ", " ");
                sql = Regex.Replace(sql, OutsideCast + " aS ", " ");

                // Any ';' wraps the whole text in a block, so "UPDATE t SET a=1;" becomes "begin
                // UPDATE t SET a=1; end;".
                if (sql.IndexOf(';') > -1)
                {
                    sql = "begin " + sql + " end;";
                }
            }

            if (cfg.ProviderName == "MySql.Data.MySqlClient")
            {
                // MySQL gets '?' markers and the same AS removal but no '+' rewrite, so '+'
                // between strings stays as written.
                sql = sql.Replace('@', '?');
                sql = Regex.Replace(sql, OutsideCast + " AS ", " ");
                sql = Regex.Replace(sql, OutsideCast + " as ", " ");
                sql = Regex.Replace(sql, OutsideCast + " As ", " ");
                sql = Regex.Replace(sql, OutsideCast + " aS ", " ");

                if( sql.IndexOf(';') > -1 )
                {
                    sql = "begin not atomic " + sql + " end;";
                }
            }

            // The connection is attached but not opened, and the final rewritten text is what gets
            // passed to Event.LogEvent.
            cmd.CommandText = sql;
            cmd.Connection = conn;

            Event.LogEvent(cmd.CommandText);

            return cmd;
        }

        public static DbParameter DbParameterAdd(DbCommand cmd, String name, DbType type)
        {
            DbParameter p;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            p = factory.CreateParameter();

            if( cfg.ProviderName == "MySql.Data.MySqlClient" )
                name = name.Replace('@', '?');

            if (cfg.ProviderName == "System.Data.OracleClient" ||
                cfg.ProviderName == "Oracle.DataAccess.Client" ||
                    cfg.ConnectionString.Contains("OraOLEDB"))
            {
                name = name.Replace('@', ':');
            }

            p.ParameterName = name;
            p.DbType = type;
            cmd.Parameters.Add(p);

            return p;
        }

        /// <summary>
        /// Same as the overload above, but it also sets Size.
        /// </summary>
        public static DbParameter DbParameterAdd(DbCommand cmd, String name, DbType type, int size)
        {
            DbParameter p;
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(cfg.ProviderName);

            p = factory.CreateParameter();

            if (cfg.ProviderName == "MySql.Data.MySqlClient")
                name = name.Replace('@', '?');

            if (cfg.ProviderName == "System.Data.OracleClient" ||
                cfg.ProviderName == "Oracle.DataAccess.Client" ||
                    cfg.ConnectionString.Contains("OraOLEDB"))
            {
                name = name.Replace('@', ':');
            }

            p.ParameterName = name;
            p.DbType = type;
            p.Size = size;
            cmd.Parameters.Add(p);

            return p;
        }

        /// <summary>
        /// Rewrites all four commands of the data source in place, with the same rules as
        /// DbCommandCreate plus ISNULL to NVL (IFNULL for MySQL). AS here is matched in any case,
        /// and ISNULL through Data.ReplaceCI.
        /// </summary>
        public static void DbSqlDataSource(SqlDataSource sql)
        {
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings["DefaultDb"];

            if (cfg.ProviderName == "System.Data.OracleClient" ||
                    cfg.ProviderName == "Oracle.DataAccess.Client" ||
                    cfg.ConnectionString.Contains("OraOLEDB"))
            {
                sql.InsertCommand = sql.InsertCommand.Replace('@', ':');
                sql.UpdateCommand = sql.UpdateCommand.Replace('@', ':');
                sql.DeleteCommand = sql.DeleteCommand.Replace('@', ':');
                sql.SelectCommand = sql.SelectCommand.Replace('@', ':');
                sql.SelectCommand = sql.SelectCommand.Replace("+'", "||'");
                sql.InsertCommand = sql.InsertCommand.Replace("+'", "||'");
                sql.UpdateCommand = sql.UpdateCommand.Replace("+'", "||'");
                sql.DeleteCommand = sql.DeleteCommand.Replace("+'", "||'");
                sql.SelectCommand = sql.SelectCommand.Replace("'+", "'||");
                sql.InsertCommand = sql.InsertCommand.Replace("'+", "'||");
                sql.UpdateCommand = sql.UpdateCommand.Replace("'+", "'||");
                sql.DeleteCommand = sql.DeleteCommand.Replace("'+", "'||");
                sql.SelectCommand = sql.SelectCommand.Replace("+ '", "|| '");
                sql.InsertCommand = sql.InsertCommand.Replace("+ '", "|| '");
                sql.UpdateCommand = sql.UpdateCommand.Replace("+ '", "|| '");
                sql.DeleteCommand = sql.DeleteCommand.Replace("+ '", "|| '");
                sql.SelectCommand = sql.SelectCommand.Replace("' +", "' ||");
                sql.InsertCommand = sql.InsertCommand.Replace("' +", "' ||");
                sql.UpdateCommand = sql.UpdateCommand.Replace("' +", "' ||");
                sql.DeleteCommand = sql.DeleteCommand.Replace("' +", "' ||");
                sql.SelectCommand = Regex.Replace(sql.SelectCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.InsertCommand = Regex.Replace(sql.InsertCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.UpdateCommand = Regex.Replace(sql.UpdateCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.DeleteCommand = Regex.Replace(sql.DeleteCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                // ISNULL is replaced after AS removal, so "ISNULL(a, 0)" becomes "NVL(a, 0)"
                // wherever it appears in the text.
                sql.SelectCommand = Data.ReplaceCI(sql.SelectCommand, "ISNULL", "NVL");
                sql.UpdateCommand = Data.ReplaceCI(sql.UpdateCommand, "ISNULL", "NVL");
                sql.DeleteCommand = Data.ReplaceCI(sql.DeleteCommand, "ISNULL", "NVL");
                sql.InsertCommand = Data.ReplaceCI(sql.InsertCommand, "ISNULL", "NVL");

                // Each command is checked for ';' separately, so only the commands containing a
                // semicolon are wrapped.
                if (sql.SelectCommand.IndexOf(';') > -1) 
                    sql.SelectCommand = "begin " + sql.SelectCommand + " end;";
                if (sql.UpdateCommand.IndexOf(';') > -1) 
                    sql.UpdateCommand = "begin " + sql.UpdateCommand + " end;";
                if (sql.DeleteCommand.IndexOf(';') > -1) 
                    sql.DeleteCommand = "begin " + sql.DeleteCommand + " end;";
                if (sql.InsertCommand.IndexOf(';') > -1) 
                    sql.InsertCommand = "begin " + sql.InsertCommand + " end;";
            }

            if (cfg.ProviderName == "MySql.Data.MySqlClient")
            {
                sql.InsertCommand = sql.InsertCommand.Replace('@', '?');
                sql.UpdateCommand = sql.UpdateCommand.Replace('@', '?');
                sql.DeleteCommand = sql.DeleteCommand.Replace('@', '?');
                sql.SelectCommand = sql.SelectCommand.Replace('@', '?');
                // Unlike the Oracle branch, MySQL gets no '+' rewrite here either.
                sql.SelectCommand = Regex.Replace(sql.SelectCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.InsertCommand = Regex.Replace(sql.InsertCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.UpdateCommand = Regex.Replace(sql.UpdateCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.DeleteCommand = Regex.Replace(sql.DeleteCommand, OutsideCast + " AS ", " ", RegexOptions.IgnoreCase);
                sql.SelectCommand = Data.ReplaceCI(sql.SelectCommand, "ISNULL", "IFNULL");
                sql.UpdateCommand = Data.ReplaceCI(sql.UpdateCommand, "ISNULL", "IFNULL");
                sql.DeleteCommand = Data.ReplaceCI(sql.DeleteCommand, "ISNULL", "IFNULL");
                sql.InsertCommand = Data.ReplaceCI(sql.InsertCommand, "ISNULL", "IFNULL");

                if (sql.SelectCommand.IndexOf(';') > -1)
                    sql.SelectCommand = "begin not atomic " + sql.SelectCommand + " end;";
                if (sql.UpdateCommand.IndexOf(';') > -1)
                    sql.UpdateCommand = "begin not atomic " + sql.UpdateCommand + " end;";
                if (sql.DeleteCommand.IndexOf(';') > -1)
                    sql.DeleteCommand = "begin not atomic " + sql.DeleteCommand + " end;";
                if (sql.InsertCommand.IndexOf(';') > -1)
                    sql.InsertCommand = "begin not atomic " + sql.InsertCommand + " end;";
            }
        }

        /// <summary>
        /// Runs one command inside its own transaction. It returns 0 after commit, or -1 after
        /// logging and rolling back on a DbException; the affected-row count is not returned. Other
        /// exception types propagate, and finally closes the connection in every case.
        /// </summary>
        public static int DbSqlExecuteNonQuery(string sql)
        {
            DbConnection conn = DbConnectionCreate();
            // The command is built before Open, because rewriting and logging need no open
            // connection.
            DbCommand cmd = DbCommandCreate(conn, sql);
            DbTransaction trans = null;

            try
            {
                conn.Open();

                trans = conn.BeginTransaction();
                cmd.Transaction = trans;

                cmd.ExecuteNonQuery();

                trans.Commit();

                return 0;
            }
            catch (DbException ex)
            {
                Event.LogException(ex);
                if (trans != null)
                    trans.Rollback();

                return -1;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Runs on its own connection with no transaction, since trans stays null. It returns
        /// ExecuteScalar's result, which is null when there are no rows, or "" after a logged
        /// DbException.
        /// </summary>
        public static object DbSqlExecuteScalar(string sql)
        {
            DbConnection conn = DbConnectionCreate();
            DbCommand cmd = DbCommandCreate(conn, sql);
            DbTransaction trans = null;

            try
            {
                conn.Open();
                cmd.Transaction = trans;

                return cmd.ExecuteScalar();
            }
            catch (DbException ex)
            {
                Event.LogException(ex);

                return "";
            }
            finally
            {
                conn.Close();
            }
        }
        
        /// <summary>
        /// Uses the caller's connection and transaction: the connection must already be open, the
        /// transaction must belong to it, and the connection is left open.
        /// </summary>
        public static object DbSqlExecuteScalar(string sql, DbConnection conn, DbTransaction trans)
        {
            DbCommand cmd = DbCommandCreate(conn, sql);

            try
            {
                cmd.Transaction = trans;

                return cmd.ExecuteScalar();
            }
            catch (DbException ex)
            {
                Event.LogException(ex);

                return "";
            }
        }

        /// <summary>
        /// CloseConnection ties the connection's life to the reader, so the caller must close the
        /// reader. A database error closes the connection and returns null.
        /// </summary>
        public static DbDataReader DbSqlDataReaderOpen(string sql)
        {
            // The connection is opened before the try, so a failure to connect propagates to the
            // caller instead of returning null.
            DbConnection conn = DbConnectionOpen();

            try
            {
                DbCommand cmd = Database.DbCommandCreate(conn, sql);

                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (DbException ex)
            {
                Event.LogException(ex);
                conn.Close();

                return null;
            }
        }

        /// <summary>
        /// CloseConnection is added to the given behavior, so closing the reader closes the
        /// connection opened here. A database error closes the connection and returns null.
        /// </summary>
        public static DbDataReader DbSqlDataReaderOpen(string sql, CommandBehavior behavior)
        {
            DbConnection conn = DbConnectionOpen();

            try
            {
                DbCommand cmd = Database.DbCommandCreate(conn, sql);

                return cmd.ExecuteReader(behavior | CommandBehavior.CloseConnection);
            }
            catch (DbException ex)
            {
                Event.LogException(ex);
                conn.Close();

                return null;
            }
        }
        
        /// <summary>
        /// DbDataAdapter.Fill opens a closed connection itself and closes it again, so this method
        /// never calls Open. On a DbException, the SQL as passed in, before rewriting, is logged
        /// ahead of the exception, and null is returned.
        /// </summary>
        public static DataSet DbSqlDataSetOpen(string sql)
        {
            DbConnection conn = DbConnectionCreate();

            try
            {
                DbDataAdapter adapter = Database.DbDataAdapterCreate();
                DbCommand cmd = Database.DbCommandCreate(conn, sql);
                adapter.SelectCommand = cmd;

                DataSet ds = new DataSet();
                adapter.Fill(ds);

                return ds;
            }
            catch (DbException ex)
            {
                Event.LogEvent(sql);
                Event.LogException(ex);

                return null;
            }
            finally
            {
                conn.Close();
            }
        }
        
        /// <summary>
        /// Runs on the caller's connection inside its transaction, and Fill leaves an already open
        /// connection open. Returns null after a logged DbException.
        /// </summary>
        public static DataSet DbSqlDataSetOpen(string sql, DbConnection conn, DbTransaction trans)
        {
            try
            {
                DbDataAdapter adapter = Database.DbDataAdapterCreate();
                DbCommand cmd = Database.DbCommandCreate(conn, sql);

                cmd.Transaction = trans;
                
                adapter.SelectCommand = cmd;

                DataSet ds = new DataSet();
                adapter.Fill(ds);

                return ds;
            }
            catch (DbException ex)
            {
                Event.LogException(ex);

                return null;
            }
        }
        
        /// <summary>
        /// Returns the first row of the first table, or null when the data set is null (as the
        /// DataSetOpen helpers return on error), has no tables, or has no rows.
        /// </summary>
        public static DataRow DbDataRow(DataSet dataset)
        {
            if (dataset != null
                && dataset.Tables.Count > 0
                && dataset.Tables[0].Rows.Count > 0)
                return dataset.Tables[0].Rows[0];
            else
                return null;
        }

        /// <summary>
        /// Returns a boxed int, or null for any text Int32.Parse rejects, including null and
        /// out-of-range numbers; for example, "42" gives 42 and "4.2" gives null.
        /// </summary>
        public static object DbToInt32(string value)
        {
            try
            {
                return Int32.Parse(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// nullValue is a list of texts, separated by ';', that mean null. The value is wrapped in
        /// ';' before the search so only whole entries match: with nullValue "0;-1", the value "-1"
        /// finds ";-1;" and gives null, while "1" searches for ";1;", finds nothing, and parses to
        /// 1.
        /// </summary>
        public static object DbToInt32(string value, string nullValue)
        {
            if( (";" + nullValue + ";").IndexOf(";" + value + ";") != -1 )
                return null;

            try
            {
                return Int32.Parse(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses with the current culture and returns null on any failure.
        /// </summary>
        public static object DbToDateTime(string value)
        {
            try
            {
                return DateTime.Parse(value);
            }
            catch
            {
                return null;
            }
        }

        // Padronizar valores nulos
        public static void DbCommandNullValues(DbCommand cmd)
        {
            // Sets DBNull on every parameter whose value is null, and on DateTime parameters whose
            // value equals DateTime.MinValue, the default of an unset DateTime. Values are
            // compared by parsing their text. A DateTime parameter whose text cannot be parsed,
            // such as one already holding DBNull, whose text is empty, also ends up as DBNull
            // through the catch. Call it after values are assigned and before the command runs.
            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                try
                {
                    if (cmd.Parameters[i].Value == null
                        || ( cmd.Parameters[i].DbType == DbType.DateTime
                        && DateTime.Parse(cmd.Parameters[i].Value + "") == DateTime.Parse("1/1/0001 0:00:00")))
                        cmd.Parameters[i].Value = DBNull.Value;
                }
                catch
                {
                    cmd.Parameters[i].Value = DBNull.Value;
                }
            }
        }
    }
}
