// Stand-in for System.Data.OleDb as this program uses it: SQL Server reached through the
// SQLOLEDB provider, and Access (.mdb) files reached through SQL Server's linked servers (Jet).
// Mono's own OleDb throws NotImplementedException on every call. Here SQLite (Mono.Data.Sqlite)
// does the real work: the folder that SQLSERVER_STANDIN_DIR names holds one sub-folder per
// server, each with master.db (sysdatabases, sysservers) and one SQLite file per database; an
// .mdb file behind a linked server is an SQLite file as well.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Unlike System.Data.OleDb.OleDbConnection, this class is neither a DbConnection nor
    /// IDisposable, so it cannot be used in a using statement, and it has no State property.
    /// </summary>
    public class OleDbConnection
    {
        private string mConnectionString;
        internal string mServerDir;
        internal string mDatabaseFile;
        internal bool mIsMaster;
        internal bool mOpen;
        // As in OLE DB, an open reader blocks every other command on its connection until it is
        // closed.
        internal OleDbDataReader mReader;

        public OleDbConnection(string connectionString)
        {
            mConnectionString = connectionString;
        }

        /// <summary>
        /// Opening a connection that is already open just reads the connection string again here,
        /// while the real OleDbConnection throws InvalidOperationException.
        /// </summary>
        public void Open()
        {
            // Any login is accepted: only the server and the database must exist.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = mConnectionString;
            object server, database;
            builder.TryGetValue("Data Source", out server);
            string root = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
            // Failures here and throughout the stub are plain Exception objects carrying SQL
            // Server's message text; the real provider throws OleDbException, so a catch on that
            // type will not see them.
            if (root == null || string.IsNullOrEmpty((string)server) ||
                !Directory.Exists(Path.Combine(root, (string)server)))
                throw new Exception("[DBNETLIB][ConnectionOpen (Connect()).]SQL Server does not exist or access denied.");
            mServerDir = Path.Combine(root, (string)server);
            string master = Path.Combine(mServerDir, "master.db");
            if (!File.Exists(master))
            {
                File.WriteAllBytes(master, new byte[0]);
                using (SqliteConnection db = OleDbCommand.OpenFile(master))
                    OleDbCommand.Query(db, "CREATE TABLE sysdatabases (name TEXT COLLATE NOCASE PRIMARY KEY, filename TEXT); " +
                        "INSERT INTO sysdatabases VALUES ('master', 'master.db'); " +
                        "CREATE TABLE sysservers (srvname TEXT COLLATE NOCASE PRIMARY KEY, providername TEXT, " +
                        "srvproduct TEXT, datasource TEXT, rmtuser TEXT)", new ArrayList());
            }
            if (!builder.TryGetValue("Initial Catalog", out database))
                database = "master";
            List<object[]> rows;
            using (SqliteConnection db = OleDbCommand.OpenFile(master))
                rows = OleDbCommand.Query(db, "select filename from sysdatabases where name = ?",
                    new ArrayList { database });
            if (rows.Count == 0)
                throw new Exception(string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
            mDatabaseFile = Path.Combine(mServerDir, (string)rows[0][0]);
            mIsMaster = (string)rows[0][0] == "master.db";
            mOpen = true;
        }

        public void Close()
        {
            mReader = null;
            mOpen = false;
        }
    }

    public class OleDbParameterCollection
    {
        internal ArrayList mValues = new ArrayList();

        /// <summary>
        /// The ? markers are bound in order; the name is not used, as in OLE DB.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            // Returns nothing, while the real AddWithValue returns the OleDbParameter it adds.
            mValues.Add(value);
        }
    }

    public class OleDbDataReader
    {
        // Filled before ExecuteReader returns, so no SQLite lock outlives the command.
        private List<object[]> mRows;
        private int mIndex = -1;
        private OleDbConnection mConnection;

        internal OleDbDataReader(List<object[]> rows, OleDbConnection connection)
        {
            mRows = rows;
            mConnection = connection;
            connection.mReader = this;
        }

        /// <summary>
        /// Closing only frees the connection for its next command; Read still returns rows
        /// afterwards, whereas a closed OleDbDataReader throws on Read.
        /// </summary>
        public void Close()
        {
            if (mConnection.mReader == this)
                mConnection.mReader = null;
        }

        public bool Read()
        {
            mIndex++;
            return mIndex < mRows.Count;
        }

        public string GetString(int ordinal)
        {
            return (string)mRows[mIndex][ordinal];
        }
    }

    public class OleDbCommand
    {
        private string mCommandText;
        private OleDbConnection mConnection;
        private OleDbParameterCollection mParameters = new OleDbParameterCollection();
        private int mRecordsAffected;
        // Positional parameters of the stored procedures that the program calls.
        private static Dictionary<string, string[]> mProcedures = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "sp_addlinkedserver", new string[] { "server", "srvproduct", "provider", "datasrc" } },
            { "sp_addlinkedsrvlogin", new string[] { "rmtsrvname", "useself", "locallogin", "rmtuser" } },
            { "sp_dropserver", new string[] { "server", "droplogins" } },
            { "sp_tables_ex", new string[] { "table_server" } },
        };

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            mCommandText = cmdText;
            mConnection = connection;
        }

        public OleDbParameterCollection Parameters
        {
            get { return mParameters; }
        }

        /// <summary>
        /// Kept for the callers; SQLite statements run to their end.
        /// </summary>
        public int CommandTimeout { get; set; }

        public int ExecuteNonQuery()
        {
            Execute();
            return mRecordsAffected;
        }

        public object ExecuteScalar()
        {
            List<object[]> rows = Execute();
            return rows.Count > 0 ? rows[0][0] : null;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Execute(), mConnection);
        }

        internal static SqliteConnection OpenFile(string path)
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + path + ";FailIfMissing=True");
            db.Open();
            return db;
        }

        internal static List<object[]> Query(SqliteConnection db, string sql, IList values)
        {
            int affected;
            return Query(db, sql, values, out affected);
        }

        private static List<object[]> Query(SqliteConnection db, string sql, IList values, out int affected)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                foreach (object value in values)
                    cmd.Parameters.Add(new SqliteParameter { Value = value });
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    do
                    {
                        while (rdr.Read())
                        {
                            object[] row = new object[rdr.FieldCount];
                            rdr.GetValues(row);
                            rows.Add(row);
                        }
                    } while (rdr.NextResult());
                    affected = rdr.RecordsAffected;
                }
            }
            return rows;
        }

        private List<object[]> Execute()
        {
            if (!mConnection.mOpen)
                throw new InvalidOperationException("The connection's current state is closed.");
            if (mConnection.mReader != null)
                throw new InvalidOperationException("There is already an open DataReader associated with this Connection which must be closed first.");
            string sql = mCommandText.Trim();
            // master..x reaches the server's master database from any connection.
            string master = mConnection.mIsMaster ? "main" : "master";
            using (SqliteConnection db = OpenFile(mConnection.mDatabaseFile))
            {
                if (!mConnection.mIsMaster)
                    Query(db, "ATTACH DATABASE ? AS master",
                        new ArrayList { Path.Combine(mConnection.mServerDir, "master.db") });
                Match m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[(.*)\]$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                    return CreateDatabase(db, master, m.Groups[1].Value.Replace("]]", "]"));
                // A procedure call is recognised only when the text starts with its name; with
                // EXEC in front, the text goes on to SQLite and fails, though SQL Server accepts
                // both forms.
                m = Regex.Match(sql, @"^(sp_\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                    return Procedure(db, master, m.Groups[1].Value, m.Groups[2].Value);
                sql = Regex.Replace(sql, @"\bmaster\.\.(?=\w)", master + ".", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"^CREATE\s+OR\s+ALTER\s+VIEW\s+(\S+)",
                    "DROP VIEW IF EXISTS $1; CREATE VIEW $1", RegexOptions.IgnoreCase);
                // LINK...TABLE reads TABLE from the file behind the linked server.
                sql = Regex.Replace(sql, @"\b(\w+)\.\.\.(\w+)", link =>
                {
                    Attach(db, master, link.Groups[1].Value);
                    return link.Groups[1].Value + "." + link.Groups[2].Value;
                });
                // Any other statement runs as SQLite SQL, so T-SQL syntax that SQLite lacks fails
                // here with a SqliteException rather than an OleDbException.
                return Query(db, sql, mParameters.mValues, out mRecordsAffected);
            }
        }

        private List<object[]> CreateDatabase(SqliteConnection db, string master, string name)
        {
            string sql = string.Format("select count(*) from {0}.sysdatabases where name = ?", master);
            if ((long)Query(db, sql, new ArrayList { name })[0][0] > 0)
                throw new Exception(string.Format("Database '{0}' already exists. Choose a different database name.", name));
            string file = name + ".db";
            File.WriteAllBytes(Path.Combine(mConnection.mServerDir, file), new byte[0]);
            sql = string.Format("insert into {0}.sysdatabases (name, filename) values (?, ?)", master);
            return Query(db, sql, new ArrayList { name, file }, out mRecordsAffected);
        }

        private List<object[]> Procedure(SqliteConnection db, string master, string name, string arguments)
        {
            string[] names;
            // Only the four procedures in mProcedures run; SQL Server would run any system
            // procedure, but here the rest throw NotSupportedException.
            if (!mProcedures.TryGetValue(name, out names))
                throw new NotSupportedException("The SQL Server stand-in does not run " + name);
            // Arguments are named (@name = value) or positional; a value is ?, 'text' or a word.
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int position = 0, parameter = 0;
            foreach (Match a in Regex.Matches(arguments, @"\s*(?:@(\w+)\s*=\s*)?('(?:[^']|'')*'|\?|[^,\s]+)\s*(?:,|$)"))
            {
                string value = a.Groups[2].Value;
                object arg = value;
                if (value == "?")
                    arg = mParameters.mValues[parameter++];
                else if (value.StartsWith("'"))
                    arg = value.Substring(1, value.Length - 2).Replace("''", "'");
                args[a.Groups[1].Success ? a.Groups[1].Value : names[position]] = arg;
                position++;
            }
            string sysservers = master + ".sysservers";
            if (name.Equals("sp_addlinkedserver", StringComparison.OrdinalIgnoreCase))
            {
                if (Query(db, "select srvname from " + sysservers + " where srvname = ?", new ArrayList { args["server"] }).Count > 0)
                    throw new Exception(string.Format("The server '{0}' already exists.", args["server"]));
                return Query(db, "insert into " + sysservers + " (srvname, providername, srvproduct, datasource) values (?, ?, ?, ?)",
                    new ArrayList { args["server"], args["provider"], args["srvproduct"], args["datasrc"] }, out mRecordsAffected);
            }
            if (name.Equals("sp_tables_ex", StringComparison.OrdinalIgnoreCase))
            {
                string link = (string)args["table_server"];
                Attach(db, master, link);
                return Query(db, string.Format("select null, null, name, upper(type), null from \"{0}\".sqlite_master " +
                    "where type in ('table', 'view') and name not like 'sqlite%' order by name", link), new ArrayList());
            }
            List<object[]> rows;
            if (name.Equals("sp_addlinkedsrvlogin", StringComparison.OrdinalIgnoreCase))
                rows = Query(db, "update " + sysservers + " set rmtuser = ? where srvname = ?",
                    new ArrayList { args["rmtuser"], args["rmtsrvname"] }, out mRecordsAffected);
            else
                rows = Query(db, "delete from " + sysservers + " where srvname = ?",
                    new ArrayList { args["server"] }, out mRecordsAffected);
            if (mRecordsAffected == 0)
                throw new Exception(string.Format("The server '{0}' does not exist. Use sp_helpserver to show available servers.",
                    args.ContainsKey("server") ? args["server"] : args["rmtsrvname"]));
            return rows;
        }

        /// <summary>
        /// Attach the Access file behind a linked server under the link's name. Its path is a
        /// Windows path: a backslash is read as a slash.
        /// </summary>
        private static void Attach(SqliteConnection db, string master, string link)
        {
            List<object[]> rows = Query(db, "select datasource from " + master + ".sysservers where srvname = ?",
                new ArrayList { link });
            if (rows.Count == 0)
                throw new Exception(string.Format("Could not find server '{0}' in sys.servers.", link));
            string path = ((string)rows[0][0]).Replace('\\', '/');
            if (!File.Exists(path))
                throw new Exception(string.Format("Could not find file '{0}'.", path));
            Query(db, string.Format("ATTACH DATABASE ? AS \"{0}\"", link), new ArrayList { path });
        }
    }
}
