/*
 * Copies tables and views from a set of .mdb files, each reached through a SQL Server linked
 * server, into a chosen SQL Server database. Table names, column lists, create statements and
 * index and view definitions come from DataDef.xml through DataDefComponent. The caller connects
 * to a server and selects or creates a target database. It then registers the source files with
 * AddMultiDbLink and AddChassiDbLink, links them with LinkServers, and runs Copy on a
 * BackgroundWorker. Copy first builds each MultiDb's table and view lists, then drops, recreates,
 * fills and indexes every selected table and recreates each view over one connection to the
 * target. Vehicle databases share one CHIN_Vehicle table, so static counters track which vehicle
 * database is current to decide when that table is created and when it is indexed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using MultiBase.Common;
using MultiBase.Database;
using MultiBase.Database.DSqlServer;
using MultiBase.Service;
using DataDefComponentDll;
using System.ComponentModel;

namespace MultiDataInstall
{
    #region Database manager
    /// <summary>
    /// Handles details for the logic part for the Copying process
    /// </summary>
    public class DatabaseMgr
    {
        #region Sql database
        /// <summary>
        /// Handles a Sql database and its connection
        /// </summary>
        private class SqlDatabase
        {
            #region Data members
            /// <summary>
            /// Server name, set only by the server-level Connect overload; IsConnected tests it, so
            /// a database-level connection alone does not count as connected.
            /// </summary>
            private string mSqlServer;
            /// <summary>
            /// Database name, used only to name the target in the error text of the connection
            /// property.
            /// </summary>
            private string mDatabase;
            /// <summary>
            /// Current connection; each Connect replaces it and then closes the one it replaced.
            /// </summary>
            private OleDbConnection mConnection;
            #endregion
            #region Method
            /// <summary>
            /// True once the server-level Connect has completed, even after a later database-level
            /// Connect; it does not look at the state of the connection itself.
            /// </summary>
            public bool IsConnected()
            {
                return mSqlServer != null;
            }
            /// <summary>
            /// Make a connection to a Sql server
            /// </summary>       
            /// <param name="ntSecurity">Use NT security</param>
            /// <param name="serverName">Name of Sql server</param>
            /// <param name="userName">User name</param>
            /// <param name="password">Password</param>
            public void Connect(bool ntSecurity, string serverName, string userName, string password)
            {
                // The new connection is obtained before the old one is closed, so if GetConnect
                // throws, the previous connection and server name stay as they were.
                OleDbConnection previous = mConnection;
                mConnection = DSqlServer.GetConnect(ntSecurity,
                            serverName, userName, password);
                // The connection replaced is closed, so connecting again leaves none open.
                if (previous != null)
                    previous.Close();
                mSqlServer = serverName;
            }
            /// <summary>
            /// Make a connection to a database on a Sql server
            /// </summary>       
            /// <param name="ntSecurity">Use NT security</param>
            /// <param name="serverName">Name of Sql server</param>
            /// <param name="databaseName">Name of Sql database</param>
            /// <param name="userName">User name</param>
            /// <param name="password">Password</param>
            public void Connect(bool ntSecurity, string serverName, string databaseName, string userName, string password)
            {
                // Same swap as the server-level overload: the new connection first, then closing
                // the previous one, so a failed attempt leaves the old connection in place.
                OleDbConnection previous = mConnection;
                mConnection = DSqlServer.GetConnect(ntSecurity,
                            serverName, databaseName, userName, password);
                if (previous != null)
                    previous.Close();
                // mSqlServer is left unchanged here, so IsConnected still reflects only the
                // server-level overload.
                mDatabase = databaseName;
            }
            /// <summary>
            /// Get connection
            /// </summary>       
            public OleDbConnection connection
            {
                get
                {
                    // Throws instead of returning null, so every command built on this property
                    // fails with a message naming database@server rather than a null reference.
                    if (mConnection == null)
                        throw new Exception(
                            string.Format("No connection made yet to {0}@{1}", mDatabase, mSqlServer));
                    else
                        return mConnection;
                }
            }
            #endregion

        }
        #endregion
        #region Multi tables
        /// <summary>
        /// A Multi DB
        /// </summary>
        public class MultiDb
        {
            /// <summary>
            /// Database types
            /// </summary>
            public enum DbType
            {
                /// <summary>
                /// None is the default for a new MultiDb; Copy calls no Prepare method for it, so
                /// such an entry copies only what is already in its lists, empty by default.
                /// </summary>
                None, Catalog, Chassi, Vehicle, Engine
            };
            #region Data members
            /// <summary>
            /// Selects which Prepare method Copy runs and how CopyTables treats CHIN_Vehicle.
            /// </summary>
            public DbType mDbType;
            /// <summary>
            /// Region shown by name; AddChassiDbLink derives it from the file name, e.g. "XY" for
            /// ChassiXY.mdb, and sets it empty for the catalog and chassi files.
            /// </summary>
            public string mRegion;
            /// <summary>
            /// Full path of the .mdb file; LinkServer passes it as the linked server's data source.
            /// </summary>
            public string mPath;
            /// <summary>
            /// Linked server name; CopyTables reads rows through it as link...table, and
            /// GetTextTables and GetWorktypTables list its tables with sp_tables_ex.
            /// </summary>
            public string mLink;
            #endregion
            /// <summary>
            /// Path followed by the region in parentheses when a region is set, e.g. a path ending
            /// ChassiXY.mdb becomes ...ChassiXY.mdb(XY); with an empty region it is the bare path.
            /// </summary>
            public string name
            {
                get
                {
                    string n = mPath;
                    if (mRegion != string.Empty)
                        n = n + "(" + mRegion + ")";
                    return n;
                }
            }
            /// <summary>
            /// Replaced as a whole by the Prepare methods on each Copy, so entries built by an
            /// earlier run are discarded.
            /// </summary>
            public ArrayList mTableList = new ArrayList(); // of MultiTable
            /// <summary>
            /// Reassigned only by PrepareCatalog; the other types keep the empty list created here,
            /// so only the catalog database recreates views.
            /// </summary>
            public ArrayList mViewList = new ArrayList(); // of MultiView
        }
        /// <summary>
        /// A Sql view
        /// </summary>
        public class MultiView
        {
            #region Data members
            /// <summary>
            /// Name of the catalog table the definition was read for; CopyTables drops a view of
            /// this name before running mSqlDefine.
            /// </summary>
            public string mName;
            /// <summary>
            /// Full statement that creates the view; when null, the view is dropped and not
            /// recreated.
            /// </summary>
            public string mSqlDefine;
            #endregion
            /// <summary>
            /// Constructor 
            /// </summary>            
            /// <param name="name">Table name</param>
            public MultiView(string name, string sql)
            {
                mName = name;
                mSqlDefine = sql;

            }
        }
        /// <summary>
        /// A Sql table
        /// </summary>
        public class MultiTable
        {
            #region Data members
            /// <summary>
            /// When false, CopyTables skips the table but still counts its progress step, so the
            /// percentage still reaches 100.
            /// </summary>
            public bool mProcess = true;
            public string mName;
            /// <summary>
            /// Select list inserted verbatim into "insert into table select list from
            /// link...table"; with no target column list, its columns must line up with the target
            /// table's columns in order.
            /// </summary>
            public string mColList;
            /// <summary>
            /// Create statement run after the drop; when null, no create statement is issued.
            /// </summary>
            public string mSqlDefine;
            /// <summary>
            /// Single index statement, set for tables built from the TextTables and WorktypeTables
            /// templates.
            /// </summary>
            public string mIndexDef;
            public string mSecondaryIndexDef;
            public string mThirdIndexDef;
            /// <summary>
            /// Index statements read from the data definitions; CopyTables runs them in array
            /// order, before mIndexDef.
            /// </summary>
            public string[] mIndexDefArr;
            #endregion
            /// <summary>
            /// String to show in GUI (name of table)
            /// </summary>            
            public override string ToString()
            {
                return mName;
            }
            /// <summary>
            /// Constructor 
            /// </summary>            
            /// <param name="name">Table name</param>
            /// <param name="colList">Column list to transfer</param>
            public MultiTable(string name, string colList, string sqlDefine)
            {
                mName = name;
                mColList = colList;
                mSqlDefine = sqlDefine;

            }
            /// <summary>
            /// Constructor 
            /// </summary>            
            /// <param name="name">Table name</param>
            /// <param name="colList">Column list to transfer</param>
            public MultiTable(string name, string colList, string sqlDefine, string[] indexDefArr)
            {
                mName = name;
                mColList = colList;
                mSqlDefine = sqlDefine;                
                mIndexDefArr = indexDefArr;
            }
            /// <summary>
            /// Constructor 
            /// </summary>            
            /// <param name="name">Table name</param>
            /// <param name="colList">Column list to transfer</param>
            public MultiTable(string name, string colList, string sqlDefine, string indexDef)
            {
                mName = name;
                mColList = colList;
                mSqlDefine = sqlDefine;
                mIndexDef = indexDef;
            }
        }
        #endregion
        #region Data members
        /// <summary>
        /// Static, so progress from any DatabaseMgr instance goes to the worker of the most recent
        /// Copy call.
        /// </summary>
        private static BackgroundWorker mWorker;
        /// <summary>
        /// Steps done so far; ReportProgress divides it by mStepMaxCount.
        /// </summary>
        private int mStepCount;
        /// <summary>
        /// Total steps, one per table and view across all databases, fixed before copying starts.
        /// </summary>
        private int mStepMaxCount; 
        /// <summary>
        /// Static trace writer shared by all instances; the trace setter must run before Copy or
        /// any other logging call, because Log writes to it on every call.
        /// </summary>
        private static TraceToFile mTrace;
        /// <summary>
        /// Connection settings stored by Connect and reused for every later connection, including
        /// the copy connection and CreateNew.
        /// </summary>
        private bool mNtSecurity;
        private string mServerName;
        private string mUserName;
        private string mPassword;
        /// <summary>
        /// Target database set by SelectDatabase after its existence is checked; Copy connects to
        /// it.
        /// </summary>
        private string mDatabaseName;
        /// <summary>
        /// Connection for setup work: listing databases, reading Multi_ProParameter and adding or
        /// dropping linked servers; after SelectDatabase it points at the selected database.
        /// </summary>
        private SqlDatabase mUserDatabase = new SqlDatabase();
        /// <summary>
        /// Connection used by Copy and by the sp_tables_ex lookups that preparing the table lists
        /// triggers.
        /// </summary>
        private SqlDatabase mCopyDatabase;
        /// <summary>
        /// Database names filled by FillDatabaseList.
        /// </summary>
        public ArrayList mDatabaseList = null; // of string
        /// <summary>
        /// Set by GetMultiProProp when Multi_ProParameter yielded at least one row.
        /// </summary>
        public bool mIsMultiDatabase = false;
        /// <summary>
        /// Source databases in the order Copy prepares and copies them; the order of the vehicle
        /// entries decides which one is first and which is last.
        /// </summary>
        public ArrayList mMultiDbList = new ArrayList(); // of MultiDb
        /// <summary>
        /// "ident = value" lines built by GetMultiProProp.
        /// </summary>
        public string mMultiProperties = string.Empty;
        /// <summary>
        /// Outcome of the last Copy; static because Copy reports most failures through these two
        /// fields instead of throwing.
        /// </summary>
        public static bool mSuccess;
        public static Exception mException;
        /// <summary>
        /// Application id passed with every DataDefComponent lookup.
        /// </summary>
        private string mAppId = "MDI";
        /// <summary>
        /// When true, Copy shows TableSelectForm between preparing and copying.
        /// </summary>
        public bool mshowDetails = false;
        #endregion
        #region Properties
        /// <summary>
        /// Number of vehicle entries in mMultiDbList, counted at the start of Copy.
        /// </summary>
        private static int mCountVehicleDb;
        /// <summary>
        /// Zero-based position of the current vehicle database, advanced after each one in both the
        /// prepare and copy loops.
        /// </summary>
        private static int mIndexVehicleDb;
        /// <summary>
        /// Set trace object
        /// </summary>       
        public TraceToFile trace
        {
            set { DatabaseMgr.mTrace = value; }
        }

        #endregion
        /// <summary>
        /// Reader of DataDef.xml that supplies table names, column lists, create statements and
        /// index and view definitions.
        /// </summary>
        DataDefComponent mDDC;

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseMgr()
        {
            mDDC = new DataDefComponent();
            // The definition file is looked for in the process's current working directory.
            string cDir = Directory.GetCurrentDirectory();
            string defFile = cDir + @"\DataDef.xml";
            if (File.Exists(defFile) == false)
            {
                // Returns without loading a definition file and without throwing, so later lookups
                // through mDDC run with no definitions set.
                MessageBox.Show("Missing data definition file!"); 
                return;
            }
            mDDC.setDataDefFile(defFile);
        }
        #endregion
 
        #region Methods
        /// <summary>
        /// Start copying
        /// </summary>        
        public void Copy(BackgroundWorker worker)
        {
            // Stored statically for ReportProgress.
            mWorker = worker; 
            try
            {
                #region Connect, Prepare
                // Make connection
                Log("Connect to Sql Server " + mServerName);
                // Kept from copy to copy, so that connecting closes the previous copy's connection.
                if (mCopyDatabase == null)
                    mCopyDatabase = new SqlDatabase();
                // Connects to the database chosen by SelectDatabase with the settings stored by
                // Connect; any connection left by a previous copy is closed inside Connect.
                mCopyDatabase.Connect(mNtSecurity,
                    mServerName, mDatabaseName, mUserName, mPassword);
                Log(string.Format("Connected to {0}@{1}", mDatabaseName, mServerName));


                // Calc count of vehicle dbs
                mCountVehicleDb = 0;
                // The count must be known before preparing, since IsLastVehicleDb compares the
                // current index against it.
                foreach (MultiDb db in mMultiDbList)
                    if (db.mDbType == MultiDb.DbType.Vehicle)
                        mCountVehicleDb++;

                // Prepare tables
                Log("Prepare table definitions");
                // Reset so IsFirstVehicleDb is true for the first vehicle entry while preparing;
                // PrepareVehicle relies on it to add CHIN_Vehicle_Code once.
                mIndexVehicleDb = 0;
                int stepMaxCount = 0;
                foreach (MultiDb db in mMultiDbList)
                {
                    if (db.mDbType == MultiDb.DbType.Catalog)
                        PrepareCatalog(db);
                    else if (db.mDbType == MultiDb.DbType.Chassi)
                        PrepareChassi(db);
                    else if (db.mDbType == MultiDb.DbType.Engine)
                        PrepareEngine(db);
                    else if (db.mDbType == MultiDb.DbType.Vehicle)
                    {
                        PrepareVehicle(db);
                        mIndexVehicleDb++;
                    }
                    
                    // The total is taken after preparing and before the dialog, so skipped tables
                    // stay counted. For example, 40 tables and 5 views give 45 steps, and after 9
                    // steps the worker gets 20 percent.
                    stepMaxCount = stepMaxCount + db.mTableList.Count;
                    stepMaxCount = stepMaxCount + db.mViewList.Count;
                }
                #endregion
                // The dialog receives the same MultiDb objects, so any change it makes to their
                // tables' mProcess flags applies to the copy loop below.
                if (mshowDetails ==true)
                {
                    #region Select Tables
                    TableSelectForm tsf;                    
                    tsf = new TableSelectForm(mMultiDbList); 
                    tsf.ShowDialog();
                    #endregion
                }
                #region Copy
                // Copy tables
                mStepCount = 0;
                mStepMaxCount = stepMaxCount;
                // Reports 0 percent before any table is copied.
                ReportProgress();
                // Reset again so the copy loop sees the same first and last vehicle positions as
                // the prepare loop.
                mIndexVehicleDb = 0;
                foreach (MultiDb db in mMultiDbList)
                {
                    Log("Copy database " + db.mPath);
                    CopyTables(db);
                    if (db.mDbType == MultiDb.DbType.Vehicle)
                        mIndexVehicleDb++;
                }

                Log("Finished copying all data");
                // mSuccess and mException are set only here and in the catch below; callers read
                // them after the worker finishes.
                mSuccess = true;
                mException = null;
                #endregion
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort is passed on rather than stored as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure stops the copy at the failing statement and is recorded here
                // without being rethrown, so the worker completes normally and the caller must
                // check mSuccess.
                mSuccess = false;
                mException = ex;
                if (ex.InnerException != null)
                {
                    // A failure wrapping a thread abort is rethrown too, as when CopyTables wraps
                    // an abort that struck during one of its commands.
                    if (ex.InnerException.GetType() == typeof(System.Threading.ThreadAbortException))
                    {
                        throw;
                    }

                } 
            }
        }
        private static bool IsFirstVehicleDb()
        {
            // True while the first vehicle database is handled; also true for non-vehicle entries
            // that come before any vehicle entry.
            return mIndexVehicleDb == 0;
        }
        private static bool IsLastVehicleDb()
        {
            // True for the highest index, e.g. index 2 when there are three vehicle databases;
            // with a single vehicle database, the first is also the last.
            return mIndexVehicleDb == mCountVehicleDb - 1;
        }
      
        /// <summary>
        /// Builds the Chassi list: every table DataDefComponent lists for group "Chassi", each with
        /// its own create and index statements, then the text tables for four fixed base names
        /// found on this database's link.
        /// </summary>
        void PrepareChassi(MultiDb db)
        {
            ArrayList TableList = new ArrayList();
            string[] tableNames = mDDC.getTableNames(mAppId, "Chassi");
                     
            #region All Tables
            foreach (string tableName in tableNames)
            {
                string colNames = mDDC.getColumns(mAppId, tableName);
                string tableDef = mDDC.getTableDef(mAppId, tableName);
                string[] indexDef = mDDC.getIndexDefs(mAppId, tableName);

                TableList.Add(new MultiTable(tableName, colNames, tableDef, indexDef));
            
            }
            #endregion
            #region Fixed Tables
            // Base names; GetTextTables looks for each with "_Text" appended, e.g.
            // SACS_Design_Description_Text.
            string[] tables = { "SACS_Design_Description","CHIN_Region_Description",
                                   "SACS_Variant_Equipmentdescno","MULTI_Vehicle_Mount"};
            ArrayList FixedTables = GetTextTables(tables, db);
            TableList.AddRange(FixedTables);            
            #endregion
            db.mTableList = TableList;
        }
        /// <summary>
        /// Same pattern as PrepareChassi for group "IM", with no text tables added.
        /// </summary>
        void PrepareEngine(MultiDb db)
        {
            ArrayList TableList = new ArrayList();
            string[] tableNames = mDDC.getTableNames(mAppId, "IM");

            #region All Tables
            foreach (string tableName in tableNames)
            {
                string colNames = mDDC.getColumns(mAppId, tableName);
                string tableDef = mDDC.getTableDef(mAppId, tableName);
                string[] indexDef = mDDC.getIndexDefs(mAppId, tableName);

                TableList.Add(new MultiTable(tableName, colNames, tableDef, indexDef));
            }
            #endregion
            db.mTableList = TableList;
        }
        /// <summary>
        /// Each vehicle database copies only CHIN_Vehicle, and all of them load the same target
        /// table.
        /// </summary>
        void PrepareVehicle(MultiDb db)
        {
            ArrayList TableList = new ArrayList();

            #region All Tables
            string tableName = "CHIN_Vehicle";
            string colNames = mDDC.getColumns(mAppId, tableName);            
            string tableDef = mDDC.getTableDef(mAppId, tableName);
            string[] indexDef = mDDC.getIndexDefs(mAppId, tableName);

            TableList.Add(new MultiTable(tableName, colNames, tableDef, indexDef));
          
            #endregion

            #region Fixed
            // Only the first vehicle database adds CHIN_Vehicle_Code's text table. For later
            // vehicle databases, CopyTables neither drops nor creates tables, so they only insert.
            if (IsFirstVehicleDb() == true)
            {
                string[] tables = { "CHIN_Vehicle_Code" };
                ArrayList FixedTables = GetTextTables(tables, db);
                TableList.AddRange(FixedTables);
            }            
            #endregion

            db.mTableList = TableList;
        }
       
        /// <summary>
        /// Builds the catalog list. It holds the group "Catalog" tables, the text tables for eleven
        /// fixed base names, and every STAM_MP_DESCRIPTION_MULTI table on the link. It then adds
        /// one view per view definition of each catalog table.
        /// </summary>
        void PrepareCatalog(MultiDb db)
        {
            ArrayList TableList = new ArrayList();
            string[] tableNames = mDDC.getTableNames(mAppId, "Catalog");

            #region All tables
            foreach (string tableName in tableNames)
            {
                string colNames = mDDC.getColumns(mAppId, tableName);
                string tableDef = mDDC.getTableDef(mAppId, tableName);
                string[] indexDef = mDDC.getIndexDefs(mAppId, tableName);

                TableList.Add(new MultiTable(tableName, colNames, tableDef, indexDef));
            }
            #endregion

            #region Fixed
            string[] tables = { "Wings_Object_Heading",
                "SACS_Maingroup_Description", "SACS_Section_Heading",
                "SACS_Section_Rows", "STAM_Stdtimes_Description",
                "STAM_Stdtimes_Variant","STAM_Stdtimes_Workobj",
                "STAM_Stdtimes_Worktyp","SACS_Subgroup_Description",
                "Wings_InfoTypeHeading", "STAM_Stdtimes_Invoice"};
            ArrayList FixedTables = GetTextTables(tables, db);
            TableList.AddRange(FixedTables);
            
            #endregion

            #region Special tables
                       
            // Tables are copied in list order, so these come after the fixed text tables.
            ArrayList leftTables  = GetWorktypTables(db);
            TableList.AddRange(leftTables);
            // The table list is set before the views are built; CopyTables creates views only
            // after every table of this database.
            db.mTableList = TableList;
            
            #endregion
            #region  Views

            ArrayList ViewList = new ArrayList();

            // Read again, since the view definitions are looked up by the same catalog table
            // names.
            tableNames = mDDC.getTableNames(mAppId, "Catalog");

            foreach (string tableName in tableNames)
            {
                // A table may have several view definitions; each becomes its own MultiView under
                // the table's name, and CopyTables drops that name before running each one.
                string[] viewDefArr = mDDC.getViewDefs(mAppId, tableName);                
                foreach (string viewDef in viewDefArr)
                    ViewList.Add(new MultiView(tableName, viewDef));
            }
            db.mViewList = ViewList;

            #endregion
        }

        /// <summary>
        /// Builds a MultiTable for every table on db's link whose name starts with
        /// STAM_MP_DESCRIPTION_MULTI, all from the WorktypeTables template. String.Format puts each
        /// actual table name into {0} of the template's create and first index statements.
        /// </summary>
        ArrayList GetWorktypTables(MultiDb db)
        {
            ArrayList WorktypeTables = new ArrayList();
            string sqlTable = "WorktypeTables";
            string tableDef = mDDC.getTableDef(mAppId, sqlTable);
            string colNames = mDDC.getColumns(mAppId, sqlTable);
            string[] indexDefs = mDDC.getIndexDefs(mAppId, sqlTable);

            // Only the first index definition of the template is used; the template must define at
            // least one.
            string indexDef = indexDefs[0];

            // sp_tables_ex lists the tables of a linked server; the ? marker is bound by position,
            // as OleDb does with all its parameters.
            string sql = "sp_tables_ex ?";
            try
            {
                // Runs on the copy connection, so Copy must have connected before preparing.
                OleDbCommand cc = new OleDbCommand(sql, mCopyDatabase.connection);
                cc.Parameters.AddWithValue("table_server", db.mLink ?? string.Empty);
                OleDbDataReader rdr = cc.ExecuteReader();

                while (rdr.Read())
                {
                    // In the sp_tables_ex result, column 3 is TABLE_TYPE and column 2 is
                    // TABLE_NAME; rows of any other type, such as views, are skipped.
                    string tableType = rdr.GetString(3);
                    if (tableType == "TABLE")
                    {
                        string tableName = rdr.GetString(2);
                        // This prefix match is case-sensitive, unlike the name match in
                        // GetTextTables.
                        if (tableName.StartsWith("STAM_MP_DESCRIPTION_MULTI"))
                        {
                            string tabDef = string.Format(tableDef, tableName);
                            string idxDef = string.Format(indexDef, tableName);

                            WorktypeTables.Add(new MultiTable(tableName, colNames, tabDef, idxDef));
                        }

                    }
                }
                rdr.Close();
            }
            catch (Exception ex)
            {
                // Any failure, including an unknown link name, is wrapped with the statement and
                // link name and passed on to Copy.
                throw new Exception(string.Format("Failed to {0} {1}", sql, db.mLink), ex);
            }
            return WorktypeTables;
        }

        /// <summary>
        /// For each base name in tableList, finds a table on db's link named that base plus "_Text"
        /// and builds it from the TextTables template under the found name. Base names with no
        /// match are left out, so the result may hold fewer entries than tableList.
        /// </summary>
        ArrayList GetTextTables(string[] tableList, MultiDb db)
        {
            ArrayList TextTables = new ArrayList();
            string sqlTable = "TextTables";
            string tableDef = mDDC.getTableDef(mAppId, sqlTable);
            string colNames = mDDC.getColumns(mAppId, sqlTable);
            string[] indexDefs = mDDC.getIndexDefs(mAppId, sqlTable);
            string indexDef = indexDefs[0];
            Log("Query for tables: " + db.mLink);
            string sql = "sp_tables_ex ?";
            try
            {
                OleDbCommand cc = new OleDbCommand(sql, mCopyDatabase.connection);
                cc.Parameters.AddWithValue("table_server", db.mLink ?? string.Empty);
                OleDbDataReader rdr = cc.ExecuteReader();

                while (rdr.Read())
                {
                    string tableType = rdr.GetString(3);
                    if (tableType == "TABLE")
                    {
                        string tableName = rdr.GetString(2);
                        foreach (string tb in tableList)
                        {
                            // Upper-casing both sides makes e.g. "sacs_section_rows_TEXT" match
                            // "SACS_Section_Rows"; break stops at the first matching base name.
                            if (tableName.ToUpper() == (tb + "_Text").ToUpper())
                            {
                                Log("Create table and index for: " + tableName);
                                // The found name, in the link's own case, goes into the template
                                // and becomes the target table's name.
                                string tabDef = string.Format(tableDef, tableName);
                                string idxDef = string.Format(indexDef, tableName);

                                TextTables.Add(new MultiTable(tableName, colNames, tabDef, idxDef));
                                break;
                            }
                        }
                    }
                }
                rdr.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to {0}", sql), ex);
            }
            return TextTables;
        }


        /// <summary>
        /// For each table: drop, create, insert the rows across the link, then build the indexes;
        /// after all tables, each view is dropped and recreated. For the shared CHIN_Vehicle table,
        /// only the first vehicle database drops and creates, later ones add rows, and indexing
        /// waits for the last.
        /// </summary>
        private void CopyTables(MultiDb db)
        {
            // Holds the statement in progress, so a failure message names the exact statement that
            // failed.
            string cmdString = string.Empty;
            Log("Copy database " + db.mPath + " from link " + db.mLink);
            foreach (MultiTable table in db.mTableList)
            {
                if (table.mProcess == false)
                {
                    Log(string.Format("Skiped table {0}.{1}",Path.GetFileNameWithoutExtension(db.mPath), table.mName));
                    ProgressPerformStep();
                }
                else
                {
                    Log(string.Format("Copy table {0}.{1}",Path.GetFileNameWithoutExtension(db.mPath), table.mName));
                    cmdString = string.Empty;
                    try
                    {
                        // Vehicle databases after the first skip the drop and create, and insert
                        // into the tables the first one made.
                        if (db.mDbType != MultiDb.DbType.Vehicle || (db.mDbType == MultiDb.DbType.Vehicle && IsFirstVehicleDb()))
                        {
                            // Drop table
                            cmdString = string.Format("drop table {0}", table.mName);
                            try
                            {
                                // Drop errors are swallowed, so a table that does not exist yet
                                // does not stop the copy.
                                OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                                cmd.ExecuteNonQuery();
                            }
                            catch { }

                            // Create table
                            if (table.mSqlDefine != null)
                            {
                                cmdString = table.mSqlDefine;
                                OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // Copy rows
                        if (db.mDbType == MultiDb.DbType.Vehicle && table.mName == "CHIN_Vehicle")
                        {
                            // A row is inserted only if its CHASSISNO is not already in the
                            // target, so a chassis number loaded from an earlier vehicle database
                            // is not inserted again from a later one.
                            cmdString = string.Format("insert into {0} select {1} from {2}...{3} as v1 where not exists (select null from {0} as v2 where v2.CHASSISNO = v1.CHASSISNO)",
                                            table.mName, table.mColList, db.mLink, table.mName);
                            OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                            // Timeout in seconds: two hours for this insert, against 1800 seconds
                            // for the others.
                            cmd.CommandTimeout = 7200;
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // Four-part name with empty catalog and schema parts, e.g.
                            // Import_Chassi...CHIN_Region_Description_Text for a table on the
                            // Chassi link.
                            cmdString = string.Format("insert into {0} select {1} from {2}...{3}",
                                                    table.mName, table.mColList, db.mLink, table.mName);
                            OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                            cmd.CommandTimeout = 1800;
                            cmd.ExecuteNonQuery();
                        }

                        // The shared CHIN_Vehicle table gets its indexes only after the last
                        // vehicle database has loaded, so it isn't indexed several times over and
                        // inserts stay unindexed until then. Every other table, including one that
                        // only one vehicle database holds, gets its indexes right after its rows.
                        if (db.mDbType != MultiDb.DbType.Vehicle || table.mName != "CHIN_Vehicle" || IsLastVehicleDb())
                        {
                            // Create index
                            if (table.mIndexDefArr != null)
                                foreach(string s in table.mIndexDefArr)
                                {
                                    // Each statement runs separately and a failure stops the copy;
                                    // a table has either this array or mIndexDef, depending on
                                    // which constructor built it.
                                    cmdString = s;
                                    OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                                    cmd.CommandTimeout = 1800;
                                    cmd.ExecuteNonQuery();
                                }
                            if (table.mIndexDef != null)
                            {
                                cmdString = table.mIndexDef;
                                OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                                cmd.CommandTimeout = 1800;
                                cmd.ExecuteNonQuery();
                            }
                        }

                        
                        // One step per copied table; skipped tables take their step in the branch
                        // above.
                        ProgressPerformStep();
                    }
                    catch (Exception ex)
                    {
                        // The full exception text goes only to the trace, with status false so the
                        // status bar is not updated; the rethrown exception keeps the original as
                        // inner.
                        string msg = string.Format("Failed to {0}", cmdString);
                        Log(msg+ ex.ToString(), false);
                        throw new Exception(msg, ex);
                    }
                }
            }
            // Views are recreated after every table of this database has been copied and indexed.
            foreach (MultiView view in db.mViewList)
            {
                try
                {
                    Log(string.Format("Create view {0}.{1}",Path.GetFileNameWithoutExtension(db.mPath) ,view.mName));
                    // Drop view
                    cmdString = string.Format("drop view {0}", view.mName);
                    try
                    {
                        OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                        cmd.ExecuteNonQuery();
                    }
                    catch { }

                    // Create view
                    if (view.mSqlDefine != null)
                    {
                        cmdString = view.mSqlDefine;
                        OleDbCommand cmd = new OleDbCommand(cmdString, mCopyDatabase.connection);
                        cmd.ExecuteNonQuery();
                    }

                    // One step per view, matching the view count added in Copy.
                    ProgressPerformStep();
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Failed to {0}", cmdString);
                    Log(msg + ex.ToString(), false);
                    throw new Exception(msg, ex);
                }
            }
        }
#endregion
        #region Logging, reporting
        /// <summary>
        /// Log Text
        /// </summary>
        private static void Log(string txt)
        {
            // Logs to the trace and also shows the line on the status bar.
            DatabaseMgr.Log(txt, true);
        }
        /// <summary>
        /// Log text, and print them on status bar if status is true
        /// </summary>
        private static void Log(string txt, bool status)
        {
            // Every line goes to the trace; the status bar is updated only when status is true and
            // MultiDataInstall has job data with a master form.
            mTrace.write(txt);
            if (status && MultiDataInstall.mJobData != null && MultiDataInstall.mJobData.mMasterForm != null)
            {
                MultiDataInstall.mJobData.mMasterForm.SetStatusTextText(txt);
            }
        }
        private void ReportProgress()
        {
            // Integer division truncates, e.g. 7 of 45 steps gives 700 / 45 = 15 percent.
            mWorker.ReportProgress(
                (100 * mStepCount) / mStepMaxCount);
        }

        /// <summary>
        /// Progress setp completed
        /// </summary>
        private void ProgressPerformStep()
        {          
            // Advances one step and reports at once, so the worker receives an update per table or
            // view.
            mStepCount = mStepCount + 1;
            ReportProgress();            
        }
        #endregion

        #region SqlServer connection and DB components
        /// <summary>
        /// Get list of Sql servers on network
        /// </summary>        
        public ArrayList FillServerList()
        {
            try
            {
                // Errors are logged in full and rethrown wrapped with a short message.
                return DSqlServer.ServerList();
            }
            catch (Exception ex)
            {
                Log("Failed to fill SqlServer list " + ex.ToString(), false);
                throw new Exception("Failed to fill SqlServer list", ex);
            }
        }
        /// <summary>
        /// Make a connection to a Sql server
        /// </summary>       
        /// <param name="ntSecurity">Use NT security</param>
        /// <param name="serverName">Name of Sql server</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        public void Connect(bool ntSecurity, string serverName, string userName, string password)
        {
            // Settings are stored before connecting, so they remain even when the connection
            // fails; SelectDatabase, Copy and CreateNew reuse them.
            mNtSecurity = ntSecurity;
            mServerName = serverName;
            mUserName = userName;
            mPassword = password;
            mUserDatabase.Connect(mNtSecurity,
                        mServerName, mUserName, mPassword);
        }
        public bool IsConnected()
        {
            return mUserDatabase.IsConnected();
        }
        /// <summary>
        /// Fill mDatabaseList
        /// </summary>        
        public void FillDatabaseList(string server, bool allDb)
        {
            // Lists databases using the settings stored by Connect.
            ArrayList tDb = DSqlServer.GetDatabases(mNtSecurity, mServerName, mUserName, mPassword);
            mDatabaseList = new ArrayList(tDb.Count);
            foreach (string s in tDb)
            {
                // With allDb false, only names starting with "Multi_" are kept, compared
                // case-sensitively.
                if (allDb == true)
                    mDatabaseList.Add(s);

                else
                    if (s.StartsWith("Multi_"))
                        mDatabaseList.Add(s);
            }
        }
        /// <summary>
        /// Select a user database
        /// </summary>        
        public void SelectDatabase(string databaseName)
        {
            // Check that it exists
            string stmt = "select * from master..sysdatabases where name = ?";
            // Runs on the server-level connection made by Connect; the ? marker is bound by
            // position.
            OleDbCommand cmd = new OleDbCommand(stmt, mUserDatabase.connection);
            cmd.Parameters.AddWithValue("name", databaseName ?? string.Empty);
            // ExecuteScalar returns the first column of the first row, or null when no database
            // has that name.
            string tstValue = (string)cmd.ExecuteScalar();
            if (tstValue == null || tstValue != databaseName)
                throw new Exception("Database not found, " + databaseName);
            // Stored only after the check passes; Copy connects to this name later.
            mDatabaseName = databaseName;

            // Make connection
            mUserDatabase.Connect(mNtSecurity, mServerName, mDatabaseName, mUserName,
                                mPassword);
        }
        /// <summary>
        /// Get Multi prot properties as a string
        /// </summary>        
        public void GetMultiProProp()
        {
            // Reads from the user connection, which after SelectDatabase points at the selected
            // database.
            string props = string.Empty;
            bool multiProFound = false;
            try
            {
                // Db properties
                string stmt = "Select * from Multi_ProParameter";
                OleDbCommand cmd = new OleDbCommand(stmt, mUserDatabase.connection);
                OleDbDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    string tIdent = rdr.GetString(0);
                    string tValue = rdr.GetString(1);
                    // Each row becomes "first column = second column" followed by CRLF; a row
                    // whose first two columns are not strings throws and ends the read.
                    props += string.Format("{0} = {1}\r\n", tIdent, tValue);
                    multiProFound = true;
                }
                rdr.Close();
            }
            catch
            {
            }

            // A missing table or read failure is ignored. Whatever was gathered before it is kept,
            // so with no rows the properties are empty and mIsMultiDatabase is false.
            mMultiProperties = props;
            mIsMultiDatabase = multiProFound;
        }
        /// <summary>
        /// Add a linked database, to be copied into
        /// </summary>        
        /// <param name="catalogPath">Path to Multi.mdb</param>
        public void AddMultiDbLink(string catalogPath)
        {
            // Walks backwards so removing an entry does not shift the entries still to visit;
            // every catalog entry is removed before the new one is added, leaving one.
            for (int i = mMultiDbList.Count; i > 0; i--)
            {
                MultiDb d = (MultiDb)mMultiDbList[i - 1];
                if (d.mDbType == MultiDb.DbType.Catalog)
                    mMultiDbList.Remove(d);
            }
            MultiDb db1 = new MultiDb();
            db1.mDbType = MultiDb.DbType.Catalog;
            // The catalog file is always Multi.mdb in the given folder, linked as Import_Catalog.
            db1.mPath = catalogPath + @"\Multi.mdb";
            db1.mRegion = string.Empty;
            db1.mLink = "Import_Catalog";

            mMultiDbList.Add(db1);

        }
        /// <summary>
        /// Add linked databases, to be copied into
        /// </summary>        
        /// <param name="chassiPath">Path to Chassi.mdb and Vehicle dbs</param>
        public void AddChassiDbLink(string chassiPath)
        {
            // Removes every chassi, vehicle and engine entry, so calling again with another folder
            // replaces them.
            for (int i = mMultiDbList.Count; i > 0; i--)
            {
                MultiDb d = (MultiDb)mMultiDbList[i - 1];
                if (d.mDbType == MultiDb.DbType.Chassi ||
                    d.mDbType == MultiDb.DbType.Vehicle || d.mDbType == MultiDb.DbType.Engine)
                    mMultiDbList.Remove(d);
            }
            string[] fileNames = Directory.GetFiles(chassiPath, "Chassi*.mdb");
            foreach (string s in fileNames)
            {
                // Names are compared upper-cased: CHASSI gives the Chassi entry, CHASSIIM the
                // engine entry, and any other name a vehicle entry.
                string name = Path.GetFileNameWithoutExtension(s).ToUpper();
                if (name != "CHASSI")
                {
                    if (name == "CHASSIIM")
                    {
                        MultiDb db1 = new MultiDb();
                        db1.mDbType = MultiDb.DbType.Engine;
                        db1.mPath = s;
                        db1.mRegion = "IM";
                        db1.mLink = "Import_Im";
                        mMultiDbList.Add(db1);
                    }
                    else
                    {
                        // For a 7- or 8-character name such as "CHASSIXY", the region is what
                        // follows "CHASSI".
                        if (name.Length <= 8)
                        {
                            MultiDb db2 = new MultiDb();
                            db2.mDbType = MultiDb.DbType.Vehicle;
                            db2.mPath = s;
                            db2.mRegion = name.Substring(6);
                            // The link keeps the upper-cased region, e.g. Import_Vehicle_XY.
                            db2.mLink = "Import_Vehicle_" + db2.mRegion;
                            mMultiDbList.Add(db2);
                        }
                        else
                        {
                            // For longer names, the region takes two characters and the link
                            // three, read from the file name in its own case; e.g. ChassiXyz.mdb
                            // gives region "XY" and link "Import_Vehicle_Xyz".
                            MultiDb db3 = new MultiDb();
                            db3.mDbType = MultiDb.DbType.Vehicle;
                            db3.mPath = s;
                            db3.mRegion = name.Substring(6, 2);
                            db3.mLink = "Import_Vehicle_" + Path.GetFileName(s).Substring(6, 3);
                            mMultiDbList.Add(db3);
                        }
                    }
                }
                else
                {
                    // The plain Chassi file, with an empty region.
                    MultiDb db1 = new MultiDb();
                    db1.mDbType = MultiDb.DbType.Chassi;
                    db1.mPath = s;
                    db1.mRegion = string.Empty;
                    db1.mLink = "Import_Chassi";
                    mMultiDbList.Add(db1);
                }
            }

        }
        /// <summary>
        /// Create links to all MultiDbs
        /// </summary>
        public void LinkServers()
        {
            // Links every entry under its mLink name, using the path the entry holds.
            foreach (MultiDb db in mMultiDbList)
                LinkServer(db.mLink, db.mPath);
        }
        /// <summary>
        /// Create a link to a database on a Sql server
        /// </summary>        
        private void LinkServer(string linkName, string dbPath)
        {
            // Without a server-level connection, nothing is linked and no error is raised.
            if (!mUserDatabase.IsConnected())
                return;
            // Remove old link
            UnlinkServer(linkName);
            // Any existing link with this name was dropped just above, so relinking after a path
            // change does not fail on a duplicate name.
            Log("Link " + linkName + " to " + dbPath);
            try
            {
                string stmt = string.Empty;

                // Register link
                stmt = "sp_addlinkedserver @server = ?, @provider = 'Microsoft.Jet.OLEDB.4.0', @srvproduct = 'OLE DB Provider for Jet',@datasrc = ?";
                // Registers the .mdb path as the data source of a linked server using the Jet 4.0
                // OLE DB provider; parameters bind by position.
                OleDbCommand cmd = new OleDbCommand(stmt, mUserDatabase.connection);
                cmd.Parameters.AddWithValue("server", linkName ?? string.Empty);
                cmd.Parameters.AddWithValue("datasrc", dbPath ?? string.Empty);
                cmd.ExecuteNonQuery();

                // Register login
                stmt = "sp_addlinkedsrvlogin @rmtsrvname = ?, @rmtuser = 'admin'";
                // Maps logins for this link to the remote user admin, with no remote password
                // given.
                cmd = new OleDbCommand(stmt, mUserDatabase.connection);
                cmd.Parameters.AddWithValue("rmtsrvname", linkName ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure of either step is wrapped with the file path.
                throw new Exception("Not linked to " + dbPath, ex);
            }
        }
        /// <summary>
        /// Remove links to all MultiDbs
        /// </summary>        
        public void UnlinkServers()
        {
            // Returns silently when no server-level connection exists.
            if (!mUserDatabase.IsConnected())
                return;
            foreach (MultiDb db in mMultiDbList)
                UnlinkServer(db.mLink);
        }
        /// <summary>
        /// Remove link to database on Sql server
        /// </summary>        
        private void UnlinkServer(string linkName)
        {
            try
            {
                Log("Unlink " + linkName);
                // 'droplogins' also removes the login mappings added by LinkServer; when the link
                // does not exist the call fails and the error is ignored.
                string stmt = "sp_dropserver ?, 'droplogins'";
                OleDbCommand cmd = new OleDbCommand(stmt, mUserDatabase.connection);
                cmd.Parameters.AddWithValue("server", linkName ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ex.ToString();
                // Ignore
            }
        }
        /// <summary>
        /// Create new database
        /// </summary>        
        public void CreateNew(string databaseName)
        {
            try
            {
                // A separate server-level connection, so mUserDatabase and its database selection
                // are untouched.
                SqlDatabase tSqlDb = new SqlDatabase();
                tSqlDb.Connect(mNtSecurity, mServerName, mUserName, mPassword);
                // Brackets quote the name and each ] is doubled, e.g. a]b becomes [a]]b].
                string stmt = string.Format("CREATE DATABASE [{0}]", databaseName.Replace("]", "]]"));
                OleDbCommand cmd = new OleDbCommand(stmt, tSqlDb.connection);
                cmd.ExecuteNonQuery();
                // The temporary connection is closed only after the database was created.
                tSqlDb.connection.Close();

            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, is wrapped with the database name.
                throw new Exception("Never created " + databaseName, ex);
            }
        }

        #endregion
    }
    #endregion
}
