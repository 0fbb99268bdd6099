/*
 * Copies data from source Access databases, picked as catalog and chassi folders, into a chosen
 * SQL Server database, using a Windows Forms front end. The constructor opens a writable registry
 * key and a log. Load lists the servers and restores the last server name. Connect runs a Login
 * dialog and fills the database list, and picking a database loads its properties. Copy stores a
 * JobData in the static mJobData and starts a BackgroundWorker whose DoWork runs startCopy; that
 * thread reaches the controls only through the Invoke-marshalling setters, and its outcome comes
 * back through the DatabaseMgr statics mSuccess and mException.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

using Microsoft.Win32;

using MultiBase.Database;
using MultiBase.Database.DSqlServer;
using MultiBase.Common;
using MultiBase.Service;


namespace MultiDataInstall
{
    /// <summary>
    /// Main form copying the Access databases to a SqlServer database.
    /// </summary>
    public class MultiDataInstall : System.Windows.Forms.Form
    {
        /// <summary>
        /// Replaced with a new JobData on every Copy press and read by startCopy and the completion
        /// handler; it stays null until the first copy, which is why btnClose_Click checks for
        /// null.
        /// </summary>
        public static JobData mJobData = null;
        //
        // To be public for worker thread access
        public static Microsoft.Win32.RegistryKey mRegistryKey = null;
        /// <summary>
        /// The key is under LocalMachine and must already exist; the constructor opens it writable
        /// and throws if it is absent.
        /// </summary>
        private static string mRegistryKeyPath = "Software\\Ixrano\\MultiDataInstall";
        //
        public class JobData
        {
            public BackgroundWorker mWorker = null;
            public TraceToFile mTrace = null;
            public MultiDataInstall mMasterForm = null;
        }
        //
        private string mDatabaseName = null;
        /// <summary>
        /// Stays true until a Login dialog returns OK; it is passed to Connect and preset in the
        /// config dialog.
        /// </summary>
        private bool mNTSecurity = true;

        private System.Windows.Forms.CheckBox cbxDetails;
        /// <summary>
        /// Passed to FillDatabaseList as its flag and toggled by the "Show all database names"
        /// checkbox.
        /// </summary>
        private bool mAllDatabase = false;
        /// <summary>
        /// A single log shared by the form, DatabaseMgr and the worker, through JobData.
        /// </summary>
        private TraceToFile mTrace = null;
        //
        private System.Windows.Forms.ProgressBar mProgressBar;
        private System.Windows.Forms.TextBox mStatusText;
        private System.Windows.Forms.GroupBox trgGroupBox;
        private System.Windows.Forms.GroupBox srcGroupBox;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnCopy;
        private System.Windows.Forms.Button btnConfig;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbxServer;
        //
        private DatabaseMgr mDatabaseMgr = new DatabaseMgr();
        /// <summary>
        /// Set from the bound server list, the registry or the combo text, and passed to Connect
        /// and FillDatabaseList.
        /// </summary>
        private string mServerName = "";
        private ArrayList mDatabaseList = new ArrayList();
        /// <summary>
        /// Receives FillServerList's result and becomes the server combo's data source.
        /// </summary>
        private ArrayList mServerList = new ArrayList();      
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.ComboBox cbxDatabase;
        private System.Windows.Forms.TextBox tbDbProp;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox cbxAllDatabase;
        private System.Windows.Forms.TextBox tbCatalogPath;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btnBrwsCatalog;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Button btnBrwsChassi;
        private System.Windows.Forms.Label label5;

        /// <summary>
        /// Login credentials kept after Connect so they can be preset in the config dialog.
        /// </summary>
        private string mUserName = string.Empty;
        private string mPassword = string.Empty;
        private System.Windows.Forms.TextBox tbChassiPath;
        private System.Windows.Forms.Button btnNewDb;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// If the registry key is missing, the constructor throws before Application.Run gets a
        /// form; Main does not catch, so the exception leaves Main.
        /// </summary>
        public MultiDataInstall()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            //---------------------------------------
            //
            // Init registry, user-preferences
            //
            mRegistryKey = Registry.LocalMachine.OpenSubKey(mRegistryKeyPath, true);
            // OpenSubKey returns null when the key does not exist.
            if (mRegistryKey == null)
            {
                throw new Exception("Invalid register key, it is not found: " + mRegistryKeyPath);
            }
  
            // Log
            mTrace = new TraceToFile();
            mTrace.mFileName = "MultiDataInstall.log";

            // DatabaseMgr writes to the same log file as the form.
            mDatabaseMgr.trace = mTrace;
            
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing)
        {
            if ( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MultiDataInstall));
            this.cbxServer = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cbxDatabase = new System.Windows.Forms.ComboBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.tbDbProp = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbxAllDatabase = new System.Windows.Forms.CheckBox();
            this.tbCatalogPath = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnBrwsCatalog = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.btnBrwsChassi = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.tbChassiPath = new System.Windows.Forms.TextBox();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnConfig = new System.Windows.Forms.Button();
            this.btnNewDb = new System.Windows.Forms.Button();
            this.trgGroupBox = new System.Windows.Forms.GroupBox();
            this.srcGroupBox = new System.Windows.Forms.GroupBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.mProgressBar = new System.Windows.Forms.ProgressBar();
            this.mStatusText = new System.Windows.Forms.TextBox();
            this.cbxDetails = new System.Windows.Forms.CheckBox();
            this.trgGroupBox.SuspendLayout();
            this.srcGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbxServer
            // 
            this.cbxServer.Location = new System.Drawing.Point(8, 32);
            this.cbxServer.Name = "cbxServer";
            this.cbxServer.Size = new System.Drawing.Size(230, 21);
            this.cbxServer.TabIndex = 0;
            this.cbxServer.Leave += new System.EventHandler(this.cbxServer_Leave);
            this.cbxServer.SelectedIndexChanged += new System.EventHandler(this.cbxServer_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(200, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "Server";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(200, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "\"Multi_*\" database list";
            // 
            // cbxDatabase
            // 
            this.cbxDatabase.Location = new System.Drawing.Point(8, 88);
            this.cbxDatabase.Name = "cbxDatabase";
            this.cbxDatabase.Size = new System.Drawing.Size(230, 21);
            this.cbxDatabase.TabIndex = 2;
            this.cbxDatabase.Leave += new System.EventHandler(this.cbxDatabase_Leave);
            this.cbxDatabase.SelectedIndexChanged += new System.EventHandler(this.cbxDatabase_SelectedIndexChanged);
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(244, 32);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(60, 23);
            this.btnConnect.TabIndex = 1;
            this.btnConnect.Text = "Connect";
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // tbDbProp
            // 
            this.tbDbProp.Location = new System.Drawing.Point(328, 40);
            this.tbDbProp.Multiline = true;
            this.tbDbProp.Name = "tbDbProp";
            this.tbDbProp.ReadOnly = true;
            this.tbDbProp.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbDbProp.Size = new System.Drawing.Size(280, 120);
            this.tbDbProp.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(328, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(200, 16);
            this.label3.TabIndex = 6;
            this.label3.Text = "Multi database properties";
            // 
            // cbxAllDatabase
            // 
            this.cbxAllDatabase.Location = new System.Drawing.Point(96, 112);
            this.cbxAllDatabase.Name = "cbxAllDatabase";
            this.cbxAllDatabase.Size = new System.Drawing.Size(176, 16);
            this.cbxAllDatabase.TabIndex = 3;
            this.cbxAllDatabase.Text = "Show all database names";
            this.cbxAllDatabase.CheckedChanged += new System.EventHandler(this.cbxAllDatabase_CheckedChanged);
            // 
            // tbCatalogPath
            // 
            this.tbCatalogPath.Location = new System.Drawing.Point(8, 32);
            this.tbCatalogPath.Name = "tbCatalogPath";
            this.tbCatalogPath.ReadOnly = true;
            this.tbCatalogPath.Size = new System.Drawing.Size(528, 20);
            this.tbCatalogPath.TabIndex = 8;
            this.tbCatalogPath.TextChanged += new System.EventHandler(this.tbCatalogPath_TextChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(8, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(200, 16);
            this.label4.TabIndex = 9;
            this.label4.Text = "Catalog database UNC-path ";
            // 
            // btnBrwsCatalog
            // 
            this.btnBrwsCatalog.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnBrwsCatalog.Location = new System.Drawing.Point(544, 32);
            this.btnBrwsCatalog.Name = "btnBrwsCatalog";
            this.btnBrwsCatalog.Size = new System.Drawing.Size(56, 23);
            this.btnBrwsCatalog.TabIndex = 0;
            this.btnBrwsCatalog.Text = "Browse";
            this.btnBrwsCatalog.Click += new System.EventHandler(this.btnBrwsCatalog_Click);
            // 
            // btnBrwsChassi
            // 
            this.btnBrwsChassi.Location = new System.Drawing.Point(544, 80);
            this.btnBrwsChassi.Name = "btnBrwsChassi";
            this.btnBrwsChassi.Size = new System.Drawing.Size(56, 23);
            this.btnBrwsChassi.TabIndex = 1;
            this.btnBrwsChassi.Text = "Browse";
            this.btnBrwsChassi.Click += new System.EventHandler(this.btnBrwsChassi_Click);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 64);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(200, 16);
            this.label5.TabIndex = 12;
            this.label5.Text = "Chassi database UNC-path";
            // 
            // tbChassiPath
            // 
            this.tbChassiPath.Location = new System.Drawing.Point(8, 80);
            this.tbChassiPath.Name = "tbChassiPath";
            this.tbChassiPath.ReadOnly = true;
            this.tbChassiPath.Size = new System.Drawing.Size(528, 20);
            this.tbChassiPath.TabIndex = 11;
            this.tbChassiPath.TextChanged += new System.EventHandler(this.tbChassiPath_TextChanged);
            // 
            // btnCopy
            // 
            this.btnCopy.Location = new System.Drawing.Point(8, 334);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(110, 23);
            this.btnCopy.TabIndex = 2;
            this.btnCopy.Text = "Copy to SqlServer...";
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnConfig
            // 
            this.btnConfig.Location = new System.Drawing.Point(124, 334);
            this.btnConfig.Name = "btnConfig";
            this.btnConfig.Size = new System.Drawing.Size(116, 23);
            this.btnConfig.TabIndex = 3;
            this.btnConfig.Text = "Multi Configuration...";
            this.btnConfig.Click += new System.EventHandler(this.btnConfig_Click);
            // 
            // btnNewDb
            // 
            this.btnNewDb.Enabled = false;
            this.btnNewDb.Location = new System.Drawing.Point(8, 112);
            this.btnNewDb.Name = "btnNewDb";
            this.btnNewDb.Size = new System.Drawing.Size(56, 23);
            this.btnNewDb.TabIndex = 4;
            this.btnNewDb.Text = "New...";
            this.btnNewDb.Click += new System.EventHandler(this.btnNewDb_Click);
            // 
            // trgGroupBox
            // 
            this.trgGroupBox.Controls.Add(this.label3);
            this.trgGroupBox.Controls.Add(this.cbxAllDatabase);
            this.trgGroupBox.Controls.Add(this.btnNewDb);
            this.trgGroupBox.Controls.Add(this.tbDbProp);
            this.trgGroupBox.Controls.Add(this.btnConnect);
            this.trgGroupBox.Controls.Add(this.cbxDatabase);
            this.trgGroupBox.Controls.Add(this.label2);
            this.trgGroupBox.Controls.Add(this.label1);
            this.trgGroupBox.Controls.Add(this.cbxServer);
            this.trgGroupBox.Location = new System.Drawing.Point(8, 144);
            this.trgGroupBox.Name = "trgGroupBox";
            this.trgGroupBox.Size = new System.Drawing.Size(632, 184);
            this.trgGroupBox.TabIndex = 1;
            this.trgGroupBox.TabStop = false;
            this.trgGroupBox.Text = "Target SqlServer Database";
            // 
            // srcGroupBox
            // 
            this.srcGroupBox.Controls.Add(this.tbChassiPath);
            this.srcGroupBox.Controls.Add(this.label5);
            this.srcGroupBox.Controls.Add(this.btnBrwsChassi);
            this.srcGroupBox.Controls.Add(this.btnBrwsCatalog);
            this.srcGroupBox.Controls.Add(this.label4);
            this.srcGroupBox.Controls.Add(this.tbCatalogPath);
            this.srcGroupBox.Location = new System.Drawing.Point(8, 8);
            this.srcGroupBox.Name = "srcGroupBox";
            this.srcGroupBox.Size = new System.Drawing.Size(632, 120);
            this.srcGroupBox.TabIndex = 0;
            this.srcGroupBox.TabStop = false;
            this.srcGroupBox.Text = "Source Access Databases";
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(566, 344);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // mProgressBar
            // 
            this.mProgressBar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left 
            | System.Windows.Forms.AnchorStyles.Right;
            this.mProgressBar.Location = new System.Drawing.Point(8, 410);
            this.mProgressBar.Name = "mProgressBar";
            this.mProgressBar.Size = new System.Drawing.Size(633, 12);
            this.mProgressBar.Step = 100;
            this.mProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.mProgressBar.TabIndex = 6;
            this.mProgressBar.Visible = false;
            // 
            // mStatusText
            // 
            this.mStatusText.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left 
            | System.Windows.Forms.AnchorStyles.Right;
            this.mStatusText.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.mStatusText.Location = new System.Drawing.Point(8, 384);
            this.mStatusText.Name = "mStatusText";
            this.mStatusText.ReadOnly = true;
            this.mStatusText.Size = new System.Drawing.Size(633, 20);
            this.mStatusText.TabIndex = 7;
            this.mStatusText.Visible = false;
            // 
            // cbxDetails
            // 
            this.cbxDetails.AutoSize = true;
            this.cbxDetails.Location = new System.Drawing.Point(8, 363);
            this.cbxDetails.Name = "cbxDetails";
            this.cbxDetails.Size = new System.Drawing.Size(82, 17);
            this.cbxDetails.TabIndex = 8;
            this.cbxDetails.Text = "View details";
            this.cbxDetails.UseVisualStyleBackColor = true;
            // 
            // MultiDataInstall
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(651, 424);
            this.Controls.Add(this.cbxDetails);
            this.Controls.Add(this.mStatusText);
            this.Controls.Add(this.mProgressBar);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.srcGroupBox);
            this.Controls.Add(this.trgGroupBox);
            this.Controls.Add(this.btnConfig);
            this.Controls.Add(this.btnCopy);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MultiDataInstall";
            this.Text = "MultiDataImport";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MultiDataInstall_Closing);
            this.Load += new System.EventHandler(this.MultiDataInstall_Load);
            this.trgGroupBox.ResumeLayout(false);
            this.trgGroupBox.PerformLayout();
            this.srcGroupBox.ResumeLayout(false);
            this.srcGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Windows Forms and the file dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            System.Windows.Forms.Application.Run(new MultiDataInstall());
        }

        private void MultiDataInstall_Load(object sender, System.EventArgs e)
        {
            this.Text = "[1005] Multi Data Installer";
            // Both stay off until a server name is known and a connection is made.
            btnConnect.Enabled = false;
			cbxDatabase.Enabled = false;
            // Mono creates a hidden control's handle on the thread that first shows it and then
            // marshals the control's calls to that thread; create these on the UI thread.
            IntPtr handle = mStatusText.Handle;
            // Reading Handle only forces the handle to be created; the value is not used.
            handle = mProgressBar.Handle;
            try
            {
                // Get list of servers
                mServerList = mDatabaseMgr.FillServerList();
                // Read before binding the list: binding selects the first server and saves it.
                string lastServerName = (string) mRegistryKey.GetValue("ServerName");
                cbxServer.DataSource = mServerList;
                // GetValue returns null when no ServerName has been saved yet; the first server
                // listed stays then. Connect is enabled only if the resulting text is non-empty.
                mServerName = lastServerName ?? mServerName;
                cbxServer.Text = mServerName;
                // For example, an empty registry value with an empty server list leaves the text
                // empty, and Connect stays disabled.
                btnConnect.Enabled = (cbxServer.Text.Length > 0);
 				//
                SetEnabled();
            }
            catch (System.Exception exc)
            {
                // On failure the form stays open, but without a server list.
                MessageBox.Show(this, msg(exc), "Failed to launch application.");
            }

        }

        /// <summary>
        /// SelectedItem is null when the text does not match a list entry, so the typed text is
        /// used instead. The name is saved to the registry at once, and this handler also runs when
        /// Load binds the list, as the comment there relies on.
        /// </summary>
        private void cbxServer_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            SqlServerInstance item = (SqlServerInstance) cbxServer.SelectedItem;
            mServerName = (item != null) ? item.Instance : cbxServer.Text;
            mRegistryKey.SetValue("ServerName", mServerName);
            btnConnect.Enabled = true;

        }

        /// <summary>
        /// Cancelling the Login dialog changes nothing.
        /// </summary>
        private void btnConnect_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Login
                Login login = new Login();
                if (login.ShowDialog(this) == DialogResult.OK)
                {
                    // The credentials are stored before Connect, so they are kept even if Connect
                    // throws and "Login failed" is shown.
                    mNTSecurity = login.ntSecurity;
                    mUserName = login.userName;
                    mPassword = login.password;
                    // Connect
                    mDatabaseMgr.Connect(mNTSecurity, mServerName, mUserName, mPassword);
                    // Fill databaselist
                    fillDatabaseList();
                    //
                    SetEnabled();
                }

            }
            catch (System.Exception exc)
            {
                MessageBox.Show(this, msg(exc), "Login failed.");
            }
        }

        /// <summary>
        /// Re-queries the list on the current server with the current filter. Binding a non-empty
        /// list moves the selection, which runs cbxDatabase_SelectedIndexChanged and loads the
        /// first database's properties.
        /// </summary>
        private void fillDatabaseList()
        {
            this.Cursor = Cursors.WaitCursor;
            // Read Database list
            mDatabaseMgr.FillDatabaseList(mServerName, mAllDatabase);
            // The list is the one DatabaseMgr fills, not this form's mDatabaseList field.
            cbxDatabase.DataSource = mDatabaseMgr.mDatabaseList;
            cbxDatabase.Enabled = true; 
            cbxDatabase.Refresh();
            //
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Runs on a user pick and on each rebinding in fillDatabaseList. It selects the database
        /// and then shows the properties DatabaseMgr reads, so GetMultiProProp depends on
        /// SelectDatabase running first.
        /// </summary>
        private void cbxDatabase_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            ComboBox senderBox = (ComboBox) sender;
            mDatabaseName = senderBox.Text;
            mDatabaseMgr.SelectDatabase(mDatabaseName);
            //-------------------------------------
            // Multi_* selected and now fill the property window;
            mDatabaseMgr.GetMultiProProp();
            tbDbProp.Text = mDatabaseMgr.mMultiProperties;
            //-------------------------------------
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Changing the checkbox re-queries the list at once with the new flag.
        /// </summary>
        private void cbxAllDatabase_CheckedChanged(object sender, System.EventArgs e)
        {
            mAllDatabase = cbxAllDatabase.Checked;
            fillDatabaseList();
        }

        /// <summary>
        /// The file dialog is used only to pick a folder: the file name is a preset, and only its
        /// directory is kept. RestoreDirectory puts the process's current directory back after the
        /// dialog closes.
        /// </summary>
        private void btnBrwsCatalog_Click(object sender, System.EventArgs e)
        {

			openFileDialog.RestoreDirectory = true ;
			openFileDialog.FileName = "Multi.mdb" ;
			openFileDialog.DefaultExt = "mdb" ;
			openFileDialog.AddExtension = true ;
			DialogResult res = openFileDialog.ShowDialog();
			if (res == DialogResult.OK)
            {
                // For example, X:\data\Multi.mdb gives X:\data. Setting Text raises TextChanged,
                // which registers the folder, but only if it differs from the current text.
                tbCatalogPath.Text = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
            }
            
        }

        private void btnBrwsChassi_Click(object sender, System.EventArgs e)
        {

            openFileDialog.RestoreDirectory = true;
			openFileDialog.FileName = "Chassi.mdb" ;
			openFileDialog.DefaultExt = "mdb" ;
			openFileDialog.AddExtension = true ;
			DialogResult res = openFileDialog.ShowDialog();
			if (res == DialogResult.OK)
            {
                // Shares the same OpenFileDialog as the catalog browse and works the same way, but
                // for the chassi folder.
                tbChassiPath.Text = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
            }
            
            
        }

        /// <summary>
        /// The path boxes are read-only, so only the browse buttons change them. Each change
        /// registers the folder with DatabaseMgr and then re-checks the buttons.
        /// </summary>
        private void tbCatalogPath_TextChanged(object sender, System.EventArgs e)
        {
            mDatabaseMgr.AddMultiDbLink(tbCatalogPath.Text);
			SetEnabled();
        }

        private void tbChassiPath_TextChanged(object sender, System.EventArgs e)
        {
            mDatabaseMgr.AddChassiDbLink(tbChassiPath.Text);
            SetEnabled();
        }

        /// <summary>
        /// Copy needs a connection and at least one source folder. For example, connected with the
        /// catalog set and chassi empty gives diffPath true, so Copy is enabled. Details follows
        /// Copy, and Config needs only the connection.
        /// </summary>
        private void SetEnabled()
        {
            bool diffPath = (tbCatalogPath.Text != string.Empty) || (tbChassiPath.Text != string.Empty);
            btnCopy.Enabled = (mDatabaseMgr.IsConnected() && diffPath);
            cbxDetails.Enabled = btnCopy.Enabled;
            btnConfig.Enabled = mDatabaseMgr.IsConnected();
        }
        /// <summary>
        /// Runs on the worker thread through DoWork, so controls are changed only through
        /// mMasterForm's Invoke setters. Exceptions are logged and stored in DatabaseMgr.mException
        /// instead of being thrown, so the completion handler learns the outcome from DatabaseMgr
        /// and not from RunWorkerCompleted's Error.
        /// </summary>
        private void startCopy(BackgroundWorker worker)
        {
            try
            {
                // Log
                mJobData.mTrace.write("startCopy() start");
				// The inputs are locked before LinkServers, so the paths and the target cannot
				// change while linking and copying.
				mJobData.mMasterForm.SetSrcGroupBoxEnabled(false);
				mJobData.mMasterForm.SetTrgGroupBoxEnabled(false);
                mJobData.mMasterForm.SetStatusTextVisible(true);
                mJobData.mMasterForm.SetProgressVisible(true);
                mJobData.mMasterForm.SetCopyBtnEnabled(false);
                mJobData.mMasterForm.SetConfigBtnEnabled(false);
                //
                // Common with chassi and multi
                mTrace.write("Linking servers");
                //*****
                mDatabaseMgr.LinkServers();
                //*****
                mDatabaseMgr.mshowDetails = cbxDetails.Checked;
                
                // The worker is passed on so the copy can report progress, which
                // workerThread_ProgressChanged shows on the bar.
                mDatabaseMgr.Copy(worker);
                //******
                // Log
                mJobData.mTrace.write("startCopy() finished");
            }
            catch (Exception exc)
            {
                mJobData.mTrace.write("startCopy() failed " + msg(exc));
                mJobData.mTrace.write(exc.StackTrace);
                DatabaseMgr.mException = exc;

            }
            finally
            {
                // Make sure the controls are restored
                //===================================
                mJobData.mMasterForm.SetSrcGroupBoxEnabled(true);
                // The finally block turns Copy and Config back on directly, without calling
                // SetEnabled, whether the copy succeeded or failed.
                mJobData.mMasterForm.SetTrgGroupBoxEnabled(true);
                mJobData.mMasterForm.SetStatusTextVisible(false);
                mJobData.mMasterForm.SetProgressVisible(false);
                mJobData.mMasterForm.SetCopyBtnEnabled(true);
                mJobData.mMasterForm.SetConfigBtnEnabled(true);
                //=====================================
            }

        }

    #region methods touching controls used by workerThread
        // ------------------------------------------
        // Start: delegates and methods touching controls and used by workerThread
        // ------------------------------------------
        public int GetProgressValue()
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                // Every accessor in this region uses one pattern: off the UI thread it re-calls
                // itself through Invoke, which blocks the caller until the UI thread has run it.
                // Invoke returns object, so the int is unboxed by the cast.
                GetIntCallback cb = new GetIntCallback(GetProgressValue);
                return (int)this.Invoke(cb);
            }
            return mProgressBar.Value;
        }
        /// <summary>
        /// ProgressBar.Value throws ArgumentOutOfRangeException for values outside
        /// Minimum..Maximum, so set the range first.
        /// </summary>
        public void SetProgressValue(int val)
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetIntCallback cb = new SetIntCallback(SetProgressValue);
                this.Invoke(cb, new object[] { val });
            }
            else
                mProgressBar.Value = val;

        }
        /// <summary>
        /// PerformStep adds Step to Value. The designer sets Step to 100, so with Maximum 1000 it
        /// takes ten steps to fill the bar.
        /// </summary>
        public void SetProgressStep(int step)
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetIntCallback cb = new SetIntCallback(SetProgressStep);
                this.Invoke(cb, new object[] { step });
            }
            else
                mProgressBar.Step = step;

        }
        public void SetProgressVisible(bool vis)
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetProgressVisible);
                this.Invoke(cb, new object[] { vis });
            }
            else
                mProgressBar.Visible = vis;

        }
        /// <summary>
        /// Changing Maximum or Minimum also pulls a current Value that falls outside the new range
        /// back into it.
        /// </summary>
        public void SetProgressMaximum(int max)
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetIntCallback cb = new SetIntCallback(SetProgressMaximum);
                this.Invoke(cb, new object[] { max });
            }
            else
                mProgressBar.Maximum = max;
        }
        public void SetProgressMinimum(int min)
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetIntCallback cb = new SetIntCallback(SetProgressMinimum);
                this.Invoke(cb, new object[] { min });
            }
            else
                mProgressBar.Minimum = min;
        }
        /// <summary>
        /// The return after Invoke stops the calling thread from also running PerformStep itself,
        /// which would step the bar twice. The other setters use else for the same reason.
        /// </summary>
        public void SetProgressPerformStep()
        {
            // If invoked by non-main thread request data using invoke
            if (mProgressBar.InvokeRequired)
            {
                SetCallback cb = new SetCallback(SetProgressPerformStep);
                this.Invoke(cb);
                return;
            }
            mProgressBar.PerformStep();

        }
        /// <summary>
        /// Shows a one-line status in the read-only box, which is visible only while startCopy
        /// runs.
        /// </summary>
        public void SetStatusTextText(string text)
        {
            // If invoked by non-main thread request data using invoke
            if (mStatusText.InvokeRequired)
            {
                SetTextCallback cb = new SetTextCallback(SetStatusTextText);
                this.Invoke(cb, new object[] { text });
            }
            else
                mStatusText.Text = text;

        }
        public void SetStatusTextVisible(bool vis)
        {
            // If invoked by non-main thread request data using invoke
            if (mStatusText.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetStatusTextVisible);
                this.Invoke(cb, new object[] { vis });

            }
            else
                mStatusText.Visible = vis;

        }        
        public void SetTrgGroupBoxEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (trgGroupBox.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetTrgGroupBoxEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                trgGroupBox.Enabled = enable;

        }
        public void SetSrcGroupBoxEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (srcGroupBox.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetSrcGroupBoxEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                srcGroupBox.Enabled = enable;

        }
        /// <summary>
        /// Callable from any thread; changes the Close button's Enabled state on the UI thread.
        /// </summary>
        public void SetCloseBtnEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (btnClose.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetCloseBtnEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                btnClose.Enabled = enable;

        }
        public void SetCloseBtnVisible(bool vis)
        {
            // If invoked by non-main thread request data using invoke
            if (btnClose.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetCloseBtnVisible);
                this.Invoke(cb, new object[] { vis });
            }
            else
                btnClose.Visible = vis;

        }

        public void SetCopyBtnEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (btnCopy.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetCopyBtnEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                btnCopy.Enabled = enable;

        }
        public void SetCopyBtnVisible(bool vis)
        {
            // If invoked by non-main thread request data using invoke
            if (btnCopy.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetCopyBtnVisible);
                this.Invoke(cb, new object[] { vis });
            }
            else
                btnCopy.Visible = vis;

        }
        public void SetConfigBtnEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (btnConfig.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetConfigBtnEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                btnConfig.Enabled = enable;

        }
        public void SetConfigBtnVisible(bool vis)
        {
            // If invoked by non-main thread request data using invoke
            if (btnConfig.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(SetConfigBtnVisible);
                this.Invoke(cb, new object[] { vis });
            }
            else
                btnConfig.Visible = vis;

        }
        /// <summary>
        /// Closes the form from any thread; closing runs MultiDataInstall_Closing and so unlinks
        /// the servers.
        /// </summary>
        void ThisClose()
        {
            // If invoked by non-main thread request data using invoke
            if (this.InvokeRequired)
            {
                SetCallback cb = new SetCallback(ThisClose);
                this.Invoke(cb);

            }
            else
                Close();

        }

        /// <summary>
        /// Enables or disables the whole form, and with it every child control.
        /// </summary>
        public void ThisEnabled(bool enable)
        {
            // If invoked by non-main thread request data using invoke
            if (this.InvokeRequired)
            {
                SetBoolCallback cb = new SetBoolCallback(ThisEnabled);
                this.Invoke(cb, new object[] { enable });
            }
            else
                Enabled = enable;

        }
        /// <summary>
        /// Delegate signatures matching the accessors above, so they can be passed to Invoke.
        /// </summary>
        private delegate int GetIntCallback();
        private delegate void SetIntCallback(int nbr);
        private delegate void SetBoolCallback(bool status);
        private delegate void SetTextCallback(string text);
        private delegate void SetCallback();
        // ------------------------------------------
        // End: delegates and methods touching controls and used by workerThread
        //-------------------------------------------



    #endregion methods touching controls used by workerThread


        private void workerThread_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            // Assuming something happened and is to signal to owner thread!
            if (DatabaseMgr.mSuccess)
            {
                // Signal end
                MessageBox.Show(mJobData.mMasterForm, "Copy succeded");
            }
            else
            {
                // This handler runs on the UI thread, because the worker was started from it. When
                // mSuccess is false, the exception startCopy stored is logged and shown.
                Exception exc = DatabaseMgr.mException;
                // Log
                mJobData.mTrace.write("DatabaseMgr.Copy() failed " + msg(exc));
                mJobData.mTrace.write(exc.StackTrace);
                MessageBox.Show(mJobData.mMasterForm, "Failed to copy " + msg(exc), 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            //---------------------------------------

        }

        private void workerThread_ProgressChanged(object sender, 
            ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, so the bar is set directly. ProgressPercentage must lie
            // within the bar's Minimum..Maximum.
            mProgressBar.Value = e.ProgressPercentage;

        }
        
        /// <summary>
        /// Runs on a thread-pool thread. e.Result is not set; the outcome travels through the
        /// DatabaseMgr statics.
        /// </summary>
        private void workerThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Assign sender to BackgroundWorker object to be able to call
            // progress reports.
            BackgroundWorker worker = sender as BackgroundWorker;
            // Start copy do not wait for any progress yet!
            startCopy(worker);
        }


        /// <summary>
        /// Returns concatenated user friendly error descriptions.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static string msg(Exception e)
        {
            // Joins each message down the whole inner-exception chain with spaces. For example,
            // outer "Copy failed" with inner "Timeout" gives "Copy failed Timeout".
            string s = e.Message;
            Exception inner = e.InnerException;
            while (inner != null)
            {
                s = s + " " + inner.Message;
                inner = inner.InnerException;
            }
            return s;
        }

        /// <summary>
        /// Unlinks the servers on every close. A failure is shown, but e.Cancel is left unset, so
        /// the form still closes.
        /// </summary>
        private void MultiDataInstall_Closing(object sender, 
            System.ComponentModel.CancelEventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                mDatabaseMgr.UnlinkServers();
            }
            catch (System.Exception exc)
            {
                MessageBox.Show("Failed to unlink databases " + msg(exc), 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }


        /// <summary>
        /// ConfigUpdate.Init supplies the stored connect type and paths, and the dialog is also
        /// preset with this session's server, database and login. Only the connect type and login
        /// fields are copied back before Update writes them; the paths go only into the dialog. The
        /// error text names web.config.
        /// </summary>
        private void btnConfig_Click(object sender, System.EventArgs e)
        {
            try
            {
                
                ConfigUpdate update = new ConfigUpdate();
                update.Init();

                ConfigDlg configDlg = new ConfigDlg();
                configDlg.mConnectType = update.mConnectType;
                configDlg.mCatalogPath = update.mCatalogPath;
                configDlg.mChassiPath = update.mChassiPath;

                // Init with new values
                configDlg.mNTSecurity = mNTSecurity;
                configDlg.mServer = mServerName;
                configDlg.mDatabase = mDatabaseName;
                configDlg.mUser = mUserName;
                configDlg.mPassword = mPassword;

                // Show
                DialogResult res = configDlg.ShowDialog();
                if (res == DialogResult.OK)
                {
                    // Update
                    update.mConnectType = configDlg.mConnectType;
                    update.mNTSecurity = configDlg.mNTSecurity;
                    update.mServer = configDlg.mServer;
                    update.mDatabase = configDlg.mDatabase;
                    update.mUser = configDlg.mUser;
                    update.mPassword = configDlg.mPassword;
                    // Update
                    update.Update();

                }

                
            }
            catch (System.Exception exc)
            {
                MessageBox.Show("Failed to handle web.config " + msg(exc), "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Typing a server name does not raise SelectedIndexChanged, so leaving the combo box saves
        /// the typed name the same way.
        /// </summary>
        private void cbxServer_Leave(object sender, System.EventArgs e)
        {
            SqlServerInstance item = (SqlServerInstance) cbxServer.SelectedItem;
            mServerName = (item != null) ? item.Instance : cbxServer.Text;
            mRegistryKey.SetValue("ServerName", mServerName);
            btnConnect.Enabled = true;

        }

        /// <summary>
        /// Creates a database named by mDatabaseName, which is the text left in the database combo
        /// box. The New button is enabled only after cbxDatabase_Leave fails to open that name.
        /// </summary>
        private void btnNewDb_Click(object sender, System.EventArgs e)
        {

            DialogResult res = MessageBox.Show(this, "Really create a new database?", 
                "Create new", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (res == DialogResult.OK)
            {
                
                try
                {
                    //
                    this.Cursor = Cursors.WaitCursor;
                    // Now create empty database
                    string s = mDatabaseName;
                    mDatabaseMgr.CreateNew(s);
                    //
                    fillDatabaseList();
                    //
                    int newIdx = cbxDatabase.FindString(s);
                    cbxDatabase.SelectedIndex = newIdx;
                    btnNewDb.Enabled = false;
                    //
                }
                catch (System.Exception exc)
                {
                    MessageBox.Show("Failed to create new database " + msg(exc), "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Catches names typed into the combo box that SelectedIndexChanged never saw. If opening
        /// fails, New is enabled so that name can be created. Only the outer exception message is
        /// shown here, not the inner chain.
        /// </summary>
        private void cbxDatabase_Leave(object sender, System.EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                ComboBox senderBox = (ComboBox) sender;
                mDatabaseName = senderBox.Text;
                mDatabaseMgr.SelectDatabase(mDatabaseName);
                //-------------------------------------
                // Multi_* selected and now fill the property window;
                mDatabaseMgr.GetMultiProProp();
                tbDbProp.Text = mDatabaseMgr.mMultiProperties;
                //-------------------------------------
                btnNewDb.Enabled = false;
            }
            catch (System.Exception exc)
            {
                MessageBox.Show("Unavailable database. " + exc.Message + 
                    ". You could create a new one first.", 
                    "Warning, invalid database name", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnNewDb.Enabled = true;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }		

        /// <summary>
        /// Esc also runs this handler, because btnClose is the form's CancelButton.
        /// </summary>
        private void btnClose_Click(object sender, System.EventArgs e)
        {
            if ((mJobData != null) && (mJobData.mWorker != null) && 
                mJobData.mWorker.IsBusy)
            {
				DialogResult res = MessageBox.Show(
                    "Do you really want to abort work in progress and close the application?",
                    "Close is pressed", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (res == DialogResult.Cancel)
                {
                    return;
                }
                //
                // Abort background thread.
                mJobData.mWorker.CancelAsync();

            }
            Close();

        }

        /// <summary>
        /// RunWorkerAsync returns immediately, so the finally block resets the cursor straight
        /// away. The catch covers only setting up the worker; copy errors come back through
        /// DatabaseMgr.mException in the completion handler.
        /// </summary>
        private void btnCopy_Click(object sender, System.EventArgs e)
        {
			#region backgroundThread
			//------------------------------------------
            // BackgroundWorker MultiCopy
            //------------------------------------------
            try
            {
                this.Cursor = Cursors.WaitCursor;
                // A new JobData on every press replaces the static one, so the worker and the
                // close check always see the latest run.
                mJobData = new JobData();
                mJobData.mMasterForm = this;
                mJobData.mTrace = mTrace;
                // Log
                mTrace.write("");
                // The blank lines and "***" mark the start of each run in the shared log.
                mTrace.write("");
                mTrace.write("***");
                mTrace.write("Start worker");
                //*********
                BackgroundWorker copyWorker = new BackgroundWorker();
                mJobData.mWorker = copyWorker;
                copyWorker.DoWork +=
                    new DoWorkEventHandler(workerThread_DoWork);
                copyWorker.ProgressChanged +=
                    new ProgressChangedEventHandler(workerThread_ProgressChanged);
                copyWorker.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(workerThread_RunWorkerCompleted);

                // Cancellation support is what lets btnClose_Click call CancelAsync, and progress
                // reporting is what makes ProgressChanged events reach the bar.
                copyWorker.WorkerSupportsCancellation = true;
                copyWorker.WorkerReportsProgress = true;

                copyWorker.RunWorkerAsync();
                // Wait for progressChanged event, i.e. within main!
                //******************
                //
            }

            catch (System.Exception exc)
            {
                mTrace.write("Failure " + msg(exc));
                mTrace.write(exc.StackTrace);
                MessageBox.Show("Not copied data " + msg(exc), 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
            //------------------------------------------
			#endregion
        }
    }
}
