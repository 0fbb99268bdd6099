using System;
using System.IO;
using Mono.Data.Sqlite;
using MultiBase.Common;
using MultiDataInstall;
using Xunit;

// The tests share the current folder, the environment and DatabaseMgr's static members.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives each test a new folder of SQL servers for the stand-in (server localhost) and a
/// DatabaseMgr that reads DataDef.xml from the output folder, as the program does.
/// </summary>
public abstract class StandInTest
{
    protected readonly string mRoot;
    protected readonly string mServerDir;
    protected readonly DatabaseMgr mMgr;

    protected StandInTest()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        mRoot = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
        mServerDir = Path.Combine(mRoot, "servers", "localhost");
        Directory.CreateDirectory(mServerDir);
        Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(mRoot, "servers"));
        mMgr = new DatabaseMgr();
        mMgr.trace = new TraceToFile { mFileName = Path.Combine(mRoot, "test.log") };
    }

    /// <summary>
    /// Runs SQL on an SQLite file (a source .mdb or a database of the stand-in) and returns
    /// the first value.
    /// </summary>
    protected static object Sql(string file, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
        {
            db.Open();
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
                return cmd.ExecuteScalar();
        }
    }
}
