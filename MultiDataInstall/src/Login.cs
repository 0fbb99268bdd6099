/*
 * A login dialog whose fields start as NT security with an empty user name and password. The check
 * box starts checked with both text boxes disabled to match, and unchecking it enables them. Only
 * OK copies the controls back, so Cancel keeps the defaults or earlier values.
 */
using System;
using System.Windows.Forms;

namespace MultiDataInstall
{
    /// <summary>
    /// Login dialog for a Sql server: NT security, or user name and password.
    /// </summary>
    public class Login : System.Windows.Forms.Form
    {
        #region Data members
        public bool ntSecurity = true;
        public string userName = string.Empty;
        public string password = string.Empty;
        private System.Windows.Forms.CheckBox cbxNTSecurity;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbUserName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        #endregion

        public Login()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.cbxNTSecurity = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbUserName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.cbxNTSecurity.Location = new System.Drawing.Point(8, 8);
            this.cbxNTSecurity.Size = new System.Drawing.Size(200, 20);
            this.cbxNTSecurity.Text = "Use NT security";
            this.cbxNTSecurity.Checked = true;
            this.cbxNTSecurity.CheckedChanged += new System.EventHandler(this.cbxNTSecurity_CheckedChanged);
            this.label1.Location = new System.Drawing.Point(8, 36);
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.Text = "User name";
            this.tbUserName.Location = new System.Drawing.Point(96, 34);
            this.tbUserName.Size = new System.Drawing.Size(160, 20);
            this.tbUserName.Enabled = false;
            this.label2.Location = new System.Drawing.Point(8, 64);
            this.label2.Size = new System.Drawing.Size(80, 16);
            this.label2.Text = "Password";
            this.tbPassword.Location = new System.Drawing.Point(96, 62);
            this.tbPassword.Size = new System.Drawing.Size(160, 20);
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(100, 96);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.Location = new System.Drawing.Point(181, 96);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(266, 128);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.cbxNTSecurity, this.label1, this.tbUserName, this.label2, this.tbPassword,
                this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void cbxNTSecurity_CheckedChanged(object sender, System.EventArgs e)
        {
            // User name and password are used only without NT security.
            tbUserName.Enabled = !cbxNTSecurity.Checked;
            tbPassword.Enabled = !cbxNTSecurity.Checked;
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            ntSecurity = cbxNTSecurity.Checked;
            userName = tbUserName.Text;
            // Both boxes are read even when disabled, so text typed before NT security was
            // rechecked is still returned; the caller must check ntSecurity to know which to use.
            password = tbPassword.Text;
        }
    }
}
