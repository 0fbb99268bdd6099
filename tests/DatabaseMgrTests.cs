/*
 * Tests DatabaseMgr against SQL servers that are folders of SQLite files, which the base class
 * creates anew for each test. Each test connects, creates and selects databases, or sorts source
 * .mdb files into link entries, links and unlinks them and runs the copy. It then reads the
 * outcome directly from the files with Sql. Copy reports its outcome through the static mSuccess
 * and mException instead of throwing, so the copy tests inspect those fields.
 */
using System;
using System.ComponentModel;
using System.IO;
using MultiDataInstall;
using Xunit;

public class DatabaseMgrTests : StandInTest
{
    /// <summary>
    /// The server's master database, whose sysservers table holds the linked servers.
    /// </summary>
    private string Master
    {
        get { return Path.Combine(mServerDir, "master.db"); }
    }

    [Fact]
    public void FillDatabaseList_AllOrOnlyMultiDatabases()
    {
        // No folder exists for "nosuch", so the connection fails and the manager stays
        // unconnected.
        Assert.ThrowsAny<Exception>(() => mMgr.Connect(true, "nosuch", "", ""));
        Assert.False(mMgr.IsConnected());
        mMgr.Connect(false, "localhost", "sa", "secret");
        Assert.True(mMgr.IsConnected());
        mMgr.CreateNew("Multi_A");
        mMgr.CreateNew("Other");

        // With true every database is listed, master included; with false only the Multi_ database
        // remains.
        mMgr.FillDatabaseList("localhost", true);
        Assert.Equal(new object[] { "master", "Multi_A", "Other" }, mMgr.mDatabaseList.ToArray());
        mMgr.FillDatabaseList("localhost", false);
        Assert.Equal(new object[] { "Multi_A" }, mMgr.mDatabaseList.ToArray());
    }

    [Fact]
    public void SelectDatabase_OnlyAnExistingName()
    {
        mMgr.Connect(true, "localhost", "", "");
        // A name that has not been created yet cannot be selected.
        Assert.Throws<Exception>(() => mMgr.SelectDatabase("Multi_New"));
        mMgr.CreateNew("Multi_New");
        // Creating a name that already exists throws.
        Assert.Throws<Exception>(() => mMgr.CreateNew("Multi_New"));
        // The server finds a name in any case; the exact comparison rejects it.
        Assert.Throws<Exception>(() => mMgr.SelectDatabase("MULTI_NEW"));
        mMgr.SelectDatabase("Multi_New");

        // A database without Multi_ProParameter is not a Multi database.
        mMgr.GetMultiProProp();
        // Without that table the flag stays false and the properties stay empty.
        Assert.False(mMgr.mIsMultiDatabase);
        Assert.Equal(string.Empty, mMgr.mMultiProperties);
    }

    [Fact]
    public void AddDbLinks_SortTheFilesIntoDatabaseTypes()
    {
        // Chassi.mdb maps to type Chassi, ChassiIM to Engine, and ChassiEU and ChassiEU1 to
        // Vehicle with region EU; Other.mdb matches no pattern and is left out.
        string chassi = Path.Combine(mRoot, "chassi");
        Directory.CreateDirectory(chassi);
        foreach (string name in new[] { "Chassi.mdb", "ChassiIM.mdb", "ChassiEU.mdb", "ChassiEU1.mdb", "Other.mdb" })
            File.WriteAllText(Path.Combine(chassi, name), "");

        // Only one catalog entry is kept, so the D:\data link replaces the C:\data one.
        mMgr.AddMultiDbLink(@"C:\data");
        mMgr.AddMultiDbLink(@"D:\data");
        mMgr.AddChassiDbLink(chassi);
        string[] dbs = new string[mMgr.mMultiDbList.Count];
        for (int i = 0; i < dbs.Length; i++)
        {
            DatabaseMgr.MultiDb db = (DatabaseMgr.MultiDb)mMgr.mMultiDbList[i];
            // An empty region leaves two spaces between fields, as the expected strings show;
            // paths are cut to the file name under the chassi folder.
            dbs[i] = string.Join(" ", db.mDbType, db.mRegion, db.mLink, db.mPath.Replace(chassi + "/", ""));
        }
        // Sorting lets the assertion ignore the order of the list.
        Array.Sort(dbs);
        Assert.Equal(new[] {
            @"Catalog  Import_Catalog D:\data\Multi.mdb",
            "Chassi  Import_Chassi Chassi.mdb",
            "Engine IM Import_Im ChassiIM.mdb",
            "Vehicle EU Import_Vehicle_EU ChassiEU.mdb",
            "Vehicle EU Import_Vehicle_EU1 ChassiEU1.mdb" }, dbs);

        // Browsing another chassi folder replaces all but the catalog.
        mMgr.AddChassiDbLink(mRoot);
        // mRoot holds no .mdb files, so only the catalog entry remains.
        Assert.Single(mMgr.mMultiDbList);
    }

    [Fact]
    public void LinkServers_ThenUnlinkServers()
    {
        MakeSources();
        mMgr.Connect(true, "localhost", "", "");
        mMgr.AddMultiDbLink(Path.Combine(mRoot, "catalog"));
        mMgr.AddChassiDbLink(Path.Combine(mRoot, "chassi"));
        mMgr.LinkServers();
        // One row each for the catalog, Chassi, ChassiIM, ChassiEU and ChassiUS gives 5; SQLite
        // returns the count as a long.
        Assert.Equal(5L, Sql(Master, "select count(*) from sysservers"));
        // The data source joins the catalog folder and Multi.mdb with a backslash.
        Assert.Equal(Path.Combine(mRoot, "catalog") + @"\Multi.mdb",
            Sql(Master, "select datasource from sysservers where srvname = 'Import_Catalog'"));
        // Linking again replaces the links.
        mMgr.LinkServers();
        Assert.Equal(5L, Sql(Master, "select count(*) from sysservers"));
        // Unlinking removes every row that linking wrote.
        mMgr.UnlinkServers();
        Assert.Equal(0L, Sql(Master, "select count(*) from sysservers"));
    }

    [Fact]
    public void Copy_CopiesEveryTableTwice_KeepingOneRowPerChassisNo()
    {
        MakeSources();
        string target = PrepareCopy(true);
        // Copying twice into the same database must leave the same counts, so a second copy
        // replaces rows instead of adding them.
        for (int copy = 0; copy < 2; copy++)
        {
            mMgr.Copy(new BackgroundWorker { WorkerReportsProgress = true });
            // On failure the stored exception becomes the assertion message.
            Assert.True(DatabaseMgr.mSuccess, DatabaseMgr.mException?.ToString());
            // CHIN_Vehicle has 3 rows: C1 and C2 from ChassiEU plus C3 from ChassiUS, whose C2
            // duplicate is dropped.
            string[] expected = {
                "Multi_ProParameter 2", "Multi_Parts 3", "SACS_Maingroup 2", "SACS_Section_Rows_Text 2",
                "STAM_MP_DESCRIPTION_MULTI1 1", "SACS_Variant 1", "SACS_Design_Description_Text 1",
                "CHIN_Engine 1", "CHIN_Vehicle 3", "CHIN_Vehicle_Code_Text 1", "Multi_PartsView 3" };
            foreach (string table in expected)
                Assert.Equal(table, table.Split(' ')[0] + " " + Sql(target, "select count(*) from " + table.Split(' ')[0]));
            // C2 occurs in both regional files, yet only one row of it survives.
            Assert.Equal(1L, Sql(target, "select count(*) from CHIN_Vehicle where CHASSISNO = 'C2'"));
            // The copy creates these five indexes in the target.
            Assert.Equal(5L, Sql(target, "select count(*) from sqlite_master where name in ('IX_Multi_Parts_Maingroup', " +
                "'IX_SACS_SECTION_ROWS_TEXT', 'IX_STAM_MP_DESCRIPTION_MULTI1', 'IX_CHIN_Vehicle', 'IX_CHIN_Vehicle_Code_Text')"));
        }
        // Unrelated exists in the catalog only as the base of a view and is not copied.
        Assert.Null(Sql(target, "select name from sqlite_master where name = 'Unrelated'"));

        mMgr.SelectDatabase("Multi_Copy");
        mMgr.GetMultiProProp();
        Assert.True(mMgr.mIsMultiDatabase);
        // Each Multi_ProParameter row becomes "Ident = Value" followed by CRLF, in row order.
        Assert.Equal("Version = 5.1\r\nMarket = EU\r\n", mMgr.mMultiProperties);
        // The next copy links the sources again on the same connection.
        mMgr.LinkServers();
    }

    [Fact]
    public void Copy_FailsOnASourceTableWithoutAColumn()
    {
        // Multi_Parts lacks a Description column, so the insert that selects it from the linked
        // catalog fails.
        Sql(Path.Combine(mRoot, "catalog", "Multi.mdb"),
            "CREATE TABLE Multi_ProParameter (Ident TEXT, Value TEXT); CREATE TABLE Multi_Parts (PartNo TEXT, MaingroupNo INT)");
        // No chassi links are made, so only the catalog is copied.
        PrepareCopy(false);
        mMgr.Copy(new BackgroundWorker { WorkerReportsProgress = true });
        // The failure is reported through the static fields, not thrown.
        Assert.False(DatabaseMgr.mSuccess);
        Assert.Equal("Failed to insert into Multi_Parts select PartNo, MaingroupNo, Description from Import_Catalog...Multi_Parts",
            DatabaseMgr.mException.Message);
    }

    /// <summary>
    /// Connects, creates and selects Multi_Copy and links the sources, as the form does before
    /// a copy. Returns the target database's file.
    /// </summary>
    private string PrepareCopy(bool withChassi)
    {
        mMgr.Connect(true, "localhost", "", "");
        mMgr.CreateNew("Multi_Copy");
        mMgr.SelectDatabase("Multi_Copy");
        mMgr.AddMultiDbLink(Path.Combine(mRoot, "catalog"));
        if (withChassi)
            mMgr.AddChassiDbLink(Path.Combine(mRoot, "chassi"));
        mMgr.LinkServers();
        // Each database of a server is a file with the database name and ".db" in the server's
        // folder.
        return Path.Combine(mServerDir, "Multi_Copy.db");
    }

    /// <summary>
    /// A catalog, a chassi, an engine and two regional vehicle databases that share C2.
    /// </summary>
    private void MakeSources()
    {
        // The column layout shared by the text tables.
        const string text = "(TextId INT, LanguageCode TEXT, Description TEXT)";
        Sql(Path.Combine(mRoot, "catalog", "Multi.mdb"),
            "CREATE TABLE Multi_ProParameter (Ident TEXT, Value TEXT); INSERT INTO Multi_ProParameter VALUES ('Version', '5.1'), ('Market', 'EU');" +
            "CREATE TABLE Multi_Parts (PartNo TEXT, MaingroupNo INT, Description TEXT); INSERT INTO Multi_Parts VALUES ('P1', 1, 'Bolt'), ('P2', 2, 'Nut'), ('P3', 1, 'Screw');" +
            "CREATE TABLE SACS_Maingroup (MaingroupNo INT, TextId INT); INSERT INTO SACS_Maingroup VALUES (1, 10), (2, 20);" +
            "CREATE TABLE SACS_SECTION_ROWS_TEXT " + text + "; INSERT INTO SACS_SECTION_ROWS_TEXT VALUES (1, 'en', 'Row'), (1, 'sv', 'Rad');" +
            "CREATE TABLE STAM_MP_DESCRIPTION_MULTI1 (WorktypeId INT, LanguageCode TEXT, Description TEXT); INSERT INTO STAM_MP_DESCRIPTION_MULTI1 VALUES (7, 'en', 'Repair');" +
            "CREATE TABLE Unrelated (x INT); CREATE VIEW STAM_MP_DESCRIPTION_MULTIV AS SELECT * FROM Unrelated;");
        Sql(Path.Combine(mRoot, "chassi", "Chassi.mdb"),
            "CREATE TABLE SACS_Variant (VariantNo TEXT, DesignNo TEXT); INSERT INTO SACS_Variant VALUES ('V1', 'D1');" +
            "CREATE TABLE SACS_Design_Description_Text " + text + "; INSERT INTO SACS_Design_Description_Text VALUES (1, 'en', 'Design');");
        Sql(Path.Combine(mRoot, "chassi", "ChassiIM.mdb"),
            "CREATE TABLE CHIN_Engine (ENGINENO TEXT, EngineType TEXT); INSERT INTO CHIN_Engine VALUES ('E1', 'D13');");
        Sql(Path.Combine(mRoot, "chassi", "ChassiEU.mdb"),
            "CREATE TABLE CHIN_Vehicle (CHASSISNO TEXT, VariantNo TEXT, ENGINENO TEXT); INSERT INTO CHIN_Vehicle VALUES ('C1', 'V1', 'E1'), ('C2', 'V1', 'E1');" +
            "CREATE TABLE CHIN_Vehicle_Code_Text " + text + "; INSERT INTO CHIN_Vehicle_Code_Text VALUES (1, 'en', 'Truck');");
        // ChassiUS repeats C2 with a different variant and engine, which tests the
        // one-row-per-chassis rule.
        Sql(Path.Combine(mRoot, "chassi", "ChassiUS.mdb"),
            "CREATE TABLE CHIN_Vehicle (CHASSISNO TEXT, VariantNo TEXT, ENGINENO TEXT); INSERT INTO CHIN_Vehicle VALUES ('C2', 'V9', 'E9'), ('C3', 'V1', 'E1');" +
            "CREATE TABLE CHIN_Vehicle_Code_Text " + text + "; INSERT INTO CHIN_Vehicle_Code_Text VALUES (2, 'en', 'Bus');");
    }
}
