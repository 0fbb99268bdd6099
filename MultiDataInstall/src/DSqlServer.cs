using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Sql;

namespace MultiBase.Database.DSqlServer
{
    /// <summary>
    /// A Sql server on the network, as listed in the server box
    /// </summary>
    public class SqlServerInstance
    {
        #region Data members
        private string mInstance;
        #endregion
        public SqlServerInstance(string instance)
        {
            mInstance = instance;
        }
        /// <summary>
        /// Name to connect to: server, or server\instance
        /// </summary>
        public string Instance
        {
            get { return mInstance; }
        }
        public override string ToString()
        {
            return mInstance;
        }
    }

    /// <summary>
    /// Connections to Sql servers through the SQLOLEDB provider
    /// </summary>
    public class DSqlServer
    {
        /// <summary>
        /// Open a connection to the default database of a Sql server
        /// </summary>
        public static OleDbConnection GetConnect(bool ntSecurity, string server, string user, string password)
        {
            return GetConnect(ntSecurity, server, null, user, password);
        }
        /// <summary>
        /// Open a connection to a database on a Sql server
        /// </summary>
        public static OleDbConnection GetConnect(bool ntSecurity, string server, string database, string user, string password)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Provider"] = "SQLOLEDB";
            builder["Data Source"] = server;
            if (ntSecurity)
                builder["Integrated Security"] = "SSPI";
            else
            {
                builder["User ID"] = user;
                builder["Password"] = password;
            }
            if (database != null)
                builder["Initial Catalog"] = database;
            OleDbConnection connection = new OleDbConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
        /// <summary>
        /// List the Sql servers on the network, as SqlServerInstance
        /// </summary>
        public static ArrayList ServerList()
        {
            ArrayList servers = new ArrayList();
            DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow row in table.Rows)
            {
                string instance = row["ServerName"].ToString();
                string instanceName = row["InstanceName"].ToString();
                if (instanceName != string.Empty)
                    instance = instance + @"\" + instanceName;
                servers.Add(new SqlServerInstance(instance));
            }
            return servers;
        }
        /// <summary>
        /// List the names of the databases on a Sql server
        /// </summary>
        public static ArrayList GetDatabases(bool ntSecurity, string server, string user, string password)
        {
            ArrayList databases = new ArrayList();
            OleDbConnection connection = GetConnect(ntSecurity, server, user, password);
            OleDbCommand cmd = new OleDbCommand("select name from master..sysdatabases", connection);
            OleDbDataReader rdr = cmd.ExecuteReader();
            while (rdr.Read())
                databases.Add(rdr.GetString(0));
            connection.Close();
            return databases;
        }
    }
}
