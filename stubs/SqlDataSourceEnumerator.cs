// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, whose GetDataSources Mono does not
// implement: the SQL servers on the network are the sub-folders of the folder that the
// environment variable SQLSERVER_STANDIN_DIR names (see OleDb.cs).
using System;
using System.IO;

namespace System.Data.Sql
{
    public class SqlDataSourceEnumerator
    {
        private static SqlDataSourceEnumerator mInstance = new SqlDataSourceEnumerator();

        public static SqlDataSourceEnumerator Instance
        {
            get { return mInstance; }
        }

        public DataTable GetDataSources()
        {
            DataTable table = new DataTable();
            table.Columns.Add("ServerName");
            table.Columns.Add("InstanceName");
            string root = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
            if (root != null && Directory.Exists(root))
            {
                string[] servers = Directory.GetDirectories(root);
                Array.Sort(servers);
                foreach (string server in servers)
                    table.Rows.Add(Path.GetFileName(server), string.Empty);
            }
            return table;
        }
    }
}
