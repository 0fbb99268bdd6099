/*
 * A modal dialog for connection settings. The caller fills the public m-fields before showing it,
 * the Load handler copies them into the controls, and OK copies the edited values back, so the
 * fields hold the result only after an OK close. The catalog and chassi paths are shown read-only
 * and are never copied back. The NT security check box turns the user name and password boxes on
 * and off.
 */
using System;
using System.Windows.Forms;

namespace MultiDataInstall
{
    /// <summary>
    /// Edits the connection settings of the Multi web application.
    /// </summary>
    public class ConfigDlg : System.Windows.Forms.Form
    {
        #region Data members
        public string mConnectType; // "Access" or "SqlServer"
        public string mCatalogPath;
        public string mChassiPath;
        public bool mNTSecurity;
        public string mServer;
        public string mDatabase;
        public string mUser;
        public string mPassword;
        private System.Windows.Forms.ComboBox cbxConnectType;
        private System.Windows.Forms.TextBox tbCatalogPath;
        private System.Windows.Forms.TextBox tbChassiPath;
        private System.Windows.Forms.CheckBox cbxNTSecurity;
        private System.Windows.Forms.TextBox tbServer;
        private System.Windows.Forms.TextBox tbDatabase;
        private System.Windows.Forms.TextBox tbUser;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        #endregion

        public ConfigDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lays out eight rows 28 pixels apart: each control sits at y = 8 + 28·i and its label 3
        /// pixels lower. The last row (i = 7) is at y = 204, above the buttons at 236, and the
        /// check box row has an empty label.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbxConnectType = new System.Windows.Forms.ComboBox();
            this.tbCatalogPath = new System.Windows.Forms.TextBox();
            this.tbChassiPath = new System.Windows.Forms.TextBox();
            this.cbxNTSecurity = new System.Windows.Forms.CheckBox();
            this.tbServer = new System.Windows.Forms.TextBox();
            this.tbDatabase = new System.Windows.Forms.TextBox();
            this.tbUser = new System.Windows.Forms.TextBox();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.cbxConnectType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxConnectType.Items.AddRange(new object[] { "Access", "SqlServer" });
            this.tbCatalogPath.ReadOnly = true;
            this.tbChassiPath.ReadOnly = true;
            this.cbxNTSecurity.Text = "Use NT security";
            this.cbxNTSecurity.CheckedChanged += new System.EventHandler(this.cbxNTSecurity_CheckedChanged);
            this.tbPassword.PasswordChar = '*';
            // One row per setting: a label on the left, its control on the right.
            string[] labels = { "Connect type", "Catalog path", "Chassi path", "", "Server",
                                  "Database", "User name", "Password" };
            System.Windows.Forms.Control[] controls = { this.cbxConnectType, this.tbCatalogPath,
                this.tbChassiPath, this.cbxNTSecurity, this.tbServer, this.tbDatabase,
                this.tbUser, this.tbPassword };
            for (int i = 0; i < controls.Length; i++)
            {
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.Location = new System.Drawing.Point(8, 11 + 28 * i);
                label.Size = new System.Drawing.Size(88, 16);
                label.Text = labels[i];
                controls[i].Location = new System.Drawing.Point(100, 8 + 28 * i);
                controls[i].Size = new System.Drawing.Size(360, 21);
                this.Controls.Add(label);
                this.Controls.Add(controls[i]);
            }
            this.btnOK.Location = new System.Drawing.Point(304, 236);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.Location = new System.Drawing.Point(385, 236);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(468, 268);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Multi Configuration";
            this.Load += new System.EventHandler(this.ConfigDlg_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void ConfigDlg_Load(object sender, System.EventArgs e)
        {
            cbxConnectType.SelectedItem = mConnectType;
            tbCatalogPath.Text = mCatalogPath;
            tbChassiPath.Text = mChassiPath;
            cbxNTSecurity.Checked = mNTSecurity;
            tbServer.Text = mServer;
            tbDatabase.Text = mDatabase;
            tbUser.Text = mUser;
            tbPassword.Text = mPassword;
            // Applies the enable rule for the loaded value without relying on the Checked
            // assignment above having raised CheckedChanged, which it does only when the value
            // changes.
            cbxNTSecurity_CheckedChanged(this, EventArgs.Empty);
        }

        private void cbxNTSecurity_CheckedChanged(object sender, System.EventArgs e)
        {
            // User name and password are used only without NT security.
            tbUser.Enabled = !cbxNTSecurity.Checked;
            tbPassword.Enabled = !cbxNTSecurity.Checked;
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // A DropDownList's Text is its selected item; if mConnectType matched neither item on
            // load, nothing is selected and an empty string is stored.
            mConnectType = cbxConnectType.Text;
            mNTSecurity = cbxNTSecurity.Checked;
            mServer = tbServer.Text;
            mDatabase = tbDatabase.Text;
            mUser = tbUser.Text;
            mPassword = tbPassword.Text;
        }
    }
}
