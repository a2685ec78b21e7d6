/*
 * Tests the Database helpers against the MySQL provider named in the test configuration, using a
 * table items that the constructor creates if needed and empties. The helpers report errors by
 * returning -1, an empty string or null and writing a line to the LogFile setting's file, which
 * LogTail reads back. Settings that must differ, a pool of one connection or the Oracle provider,
 * are given through a changed copy of the configuration loaded in a domain of its own.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Web.UI.WebControls;
using RenroRex.Utils;
using Xunit;

namespace Security.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty table and
        /// no log file, and LogTail sees only that test's lines.
        /// </summary>
        public DatabaseTests()
        {
            System.IO.File.Delete(ConfigurationManager.AppSettings["LogFile"]);
            Database.DbSqlExecuteNonQuery("CREATE TABLE IF NOT EXISTS items (id INT PRIMARY KEY, name VARCHAR(50), made DATETIME NULL)");
            Database.DbSqlExecuteNonQuery("DELETE FROM items");
        }

        /// <summary>
        /// Inserts through the parameter helpers and checks, along the way, that under MySQL the
        /// "@" of each name becomes "?" both in the SQL text and in the parameter names.
        /// </summary>
        static void Insert(int id, object name, object made)
        {
            DbConnection conn = Database.DbConnectionOpen();
            try
            {
                DbCommand cmd = Database.DbCommandCreate(conn, "INSERT INTO items (id, name, made) VALUES (@id, @name, @made)");
                Database.DbParameterAdd(cmd, "@id", DbType.Int32).Value = id;
                Database.DbParameterAdd(cmd, "@name", DbType.String, 50).Value = name;
                Database.DbParameterAdd(cmd, "@made", DbType.DateTime).Value = made;
                Database.DbCommandNullValues(cmd);
                Assert.Equal("INSERT INTO items (id, name, made) VALUES (?id, ?name, ?made)", cmd.CommandText);
                Assert.Equal("?name", cmd.Parameters[1].ParameterName);
                Assert.Equal(1, cmd.ExecuteNonQuery());
            }
            finally
            {
                conn.Close();
            }
        }

        // A copy of the test config file, with one text replaced, for a test in a domain of its own.
        static string ConfigWith(string suffix, string oldText, string newText)
        {
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Replace is plain text, so if oldText is absent the copy is identical to the original
            // configuration.
            System.IO.File.WriteAllText(file + suffix, System.IO.File.ReadAllText(file).Replace(oldText, newText));
            return file + suffix;
        }

        static string LogTail()
        {
            string[] lines = System.IO.File.ReadAllLines(ConfigurationManager.AppSettings["LogFile"]);
            return lines[lines.Length - 1];
        }

        [Fact]
        public void ExecuteNonQueryCommitsTheRowOrReturnsMinusOneAndLogs()
        {
            // Success returns 0 rather than the number of rows; the duplicate key returns -1 and
            // logs MySQL's message.
            Assert.Equal(0, Database.DbSqlExecuteNonQuery("INSERT INTO items (id, name) VALUES (1, 'one')"));
            Assert.Equal("one", Database.DbSqlExecuteScalar("SELECT name FROM items WHERE id = 1"));

            Assert.Equal(-1, Database.DbSqlExecuteNonQuery("INSERT INTO items (id, name) VALUES (1, 'again')"));
            Assert.Contains("Duplicate entry", LogTail());
            // Two statements in one string both run, so the count is 3: ids 1, 6 and 7. MySQL
            // returns COUNT(*) as a long.
            Assert.Equal(0, Database.DbSqlExecuteNonQuery("INSERT INTO items (id) VALUES (6); INSERT INTO items (id) VALUES (7);"));
            Assert.Equal(3L, Database.DbSqlExecuteScalar("SELECT COUNT(*) FROM items"));
        }

        [Fact]
        public void ExecuteScalarReturnsTheValueOrEmptyTextOnError()
        {
            Insert(2, "two", new DateTime(2024, 3, 5, 9, 7, 0));

            DbConnection conn = Database.DbConnectionOpen();
            DbTransaction trans = conn.BeginTransaction();
            // With a caller's connection and transaction, an error gives "" and the connection is
            // left open for the caller to commit and close.
            Assert.Equal("two", Database.DbSqlExecuteScalar("SELECT name FROM items WHERE id = 2", conn, trans));
            Assert.Equal("", Database.DbSqlExecuteScalar("SELECT nothing FROM items", conn, trans));
            Assert.Equal(ConnectionState.Open, conn.State);
            trans.Commit();
            conn.Close();

            Assert.Equal("", Database.DbSqlExecuteScalar("SELECT nothing FROM items"));
            // Without a connection, the error is logged, and the logged message names the unknown
            // column.
            Assert.Contains("nothing", LogTail());
            Assert.Equal("2", Database.DbSqlExecuteScalar("SELECT CAST(id AS CHAR) AS id FROM items"));
        }

        [Fact]
        public void DataReaderReadsRowsAndClosingItClosesTheConnection()
        {
            Insert(3, "three", null);
            Insert(4, "four", null);

            DbDataReader reader = Database.DbSqlDataReaderOpen("SELECT name FROM items ORDER BY id");
            // Reads the reader's private _connection field only to observe the connection's state;
            // closing the reader is what closes it.
            DbConnection conn = (DbConnection)reader.GetType().GetField("_connection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reader);
            Assert.True(reader.Read());
            Assert.Equal("three", reader.GetString(0));
            Assert.True(reader.Read());
            Assert.False(reader.Read());
            Assert.Equal(ConnectionState.Open, conn.State);
            reader.Close();
            Assert.Equal(ConnectionState.Closed, conn.State);
        }

        // With one connection in the pool, a connection left open makes the next open time out.
        [Fact]
        public void DataReaderErrorsAndOtherBehaviorsGiveTheConnectionBack()
        {
            // The copy must contain "SslMode=None" for the pool settings to be added; the 2-second
            // timeout makes a connection that was not given back fail the next open quickly.
            Isolation.InOwnDomain(OneConnectionCases, ConfigWith(".one", "SslMode=None", "SslMode=None;Max Pool Size=1;Connect Timeout=2"));
        }

        static void OneConnectionCases()
        {
            // A failing query returns null instead of a reader, with either overload.
            Assert.Null(Database.DbSqlDataReaderOpen("SELECT nothing FROM items"));
            Assert.Null(Database.DbSqlDataReaderOpen("SELECT nothing FROM items", CommandBehavior.Default));
            Database.DbSqlDataReaderOpen("SELECT 1", CommandBehavior.SingleRow).Close();
            // This open succeeds only if each call above gave the pool's single connection back.
            Assert.Equal("1", Database.DbSqlExecuteScalar("SELECT 1").ToString());
        }

        [Fact]
        public void DataSetOpenFillsTheSetOrReturnsNullOnError()
        {
            // DateTime.MinValue is inserted and reads back as DBNull, as the null name does.
            Insert(5, null, DateTime.MinValue);

            DataSet ds = Database.DbSqlDataSetOpen("SELECT id, name, made FROM items");
            DataRow row = Database.DbDataRow(ds);
            Assert.Equal(5, row["id"]);
            Assert.Equal(DBNull.Value, row["name"]);
            Assert.Equal(DBNull.Value, row["made"]);
            Assert.Null(Database.DbSqlDataSetOpen("SELECT nothing FROM items"));

            DbConnection conn = Database.DbConnectionOpen();
            // With a caller's connection a null transaction is accepted; an error still returns
            // null.
            Assert.Single(Database.DbSqlDataSetOpen("SELECT id FROM items", conn, null).Tables[0].Rows);
            Assert.Null(Database.DbSqlDataSetOpen("SELECT nothing FROM items", conn, null));
            conn.Close();
        }

        [Fact]
        public void MySqlRewriteRules()
        {
            // Under MySQL an " AS " alias keyword is dropped in any letter case, and "@"
            // parameters become "?".
            DbCommand cmd = Database.DbCommandCreate(null, "SELECT a AS x, b as y, c As z, d aS w FROM t WHERE e = @e");
            Assert.Equal("SELECT a x, b y, c z, d w FROM t WHERE e = ?e", cmd.CommandText);
            // Text with several statements is wrapped in "begin not atomic ... end;".
            Assert.Equal("begin not atomic a; b; end;", Database.DbCommandCreate(null, "a; b;").CommandText);

            SqlDataSource source = new SqlDataSource();
            source.SelectCommand = "SELECT IsNull(a, 0) AS x, CAST(b AS CHAR) as y FROM t WHERE id = @id";
            source.InsertCommand = "INSERT INTO t VALUES (@id)";
            source.UpdateCommand = "UPDATE t SET a = isnull(@a, 0) WHERE id = @id";
            source.DeleteCommand = "DELETE FROM t WHERE id = @id; DELETE FROM u";
            // Rewrites all four commands of the data source in place; IsNull in any case becomes
            // IFNULL, while the AS inside CAST(... AS CHAR) is kept.
            Database.DbSqlDataSource(source);
            Assert.Equal("SELECT IFNULL(a, 0) x, CAST(b AS CHAR) y FROM t WHERE id = ?id", source.SelectCommand);
            Assert.Equal("INSERT INTO t VALUES (?id)", source.InsertCommand);
            Assert.Equal("UPDATE t SET a = IFNULL(?a, 0) WHERE id = ?id", source.UpdateCommand);
            Assert.Equal("begin not atomic DELETE FROM t WHERE id = ?id; DELETE FROM u end;", source.DeleteCommand);
        }

        // The provider is named in a config file of its own, read through ConfigurationManager in a domain of its own.
        [Fact]
        public void OracleRewriteRules()
        {
            Isolation.InOwnDomain(OracleCases, ConfigWith(".oracle", "providerName=\"MySql.Data.MySqlClient\"", "providerName=\"System.Data.OracleClient\""));
        }

        static void OracleCases()
        {
            // Under Oracle, "+" next to a string literal on either side becomes "||", aliases lose
            // AS, and parameters take ":".
            DbCommand cmd = Database.DbCommandCreate(null, "SELECT 'a'+b, c + 'd', 'e' + f, g+'h' AS x FROM t WHERE i = @i");
            Assert.Equal("SELECT 'a'||b, c || 'd', 'e' || f, g||'h' x FROM t WHERE i = :i", cmd.CommandText);
            // Oracle blocks use "begin ... end;" without "not atomic", and the AS inside CAST is
            // kept.
            Assert.Equal("begin a; b; end;", Database.DbCommandCreate(null, "a; b;").CommandText);
            Assert.Equal("SELECT CAST(SUM(a) AS NUMBER) x FROM t", Database.DbCommandCreate(null, "SELECT CAST(SUM(a) AS NUMBER) AS x FROM t").CommandText);
            Assert.Equal(":i", Database.DbParameterAdd(cmd, "@i", DbType.Int32).ParameterName);
        }

        [Fact]
        public void ConversionHelpers()
        {
            // The second argument lists ";"-separated values that map to null, so "-1" and "0"
            // give null while "10" converts; text that is not a number and an impossible date also
            // give null.
            Assert.Null(Database.DbToInt32("-1", "0;-1"));
            Assert.Null(Database.DbToInt32("0", "0;-1"));
            Assert.Equal(10, Database.DbToInt32("10", "0;-1"));
            Assert.Null(Database.DbToInt32("ten"));
            Assert.Null(Database.DbToDateTime("2024-02-30"));
            Assert.Equal(new DateTime(2024, 3, 5), Database.DbToDateTime("2024-03-05"));
            Assert.Null(Database.DbDataRow(new DataSet()));
            Assert.Null(Database.DbDataRow(null));
        }
    }
}
