/*
 * Lets the user pick the tables to copy. The constructor lists each MultiTable of every MultiDb,
 * checked according to its mProcess flag, and OK writes each item's check state back to that flag,
 * while Cancel leaves every flag as it was.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace MultiDataInstall
{
    /// <summary>
    /// Lists every table of the Multi databases to copy; unchecked tables are skipped.
    /// </summary>
    public class TableSelectForm : System.Windows.Forms.Form
    {
        #region Data members
        private System.Windows.Forms.CheckedListBox clbTables;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        #endregion

        /// <param name="multiDbList">List of DatabaseMgr.MultiDb</param>
        public TableSelectForm(ArrayList multiDbList)
        {
            InitializeComponent();
            foreach (DatabaseMgr.MultiDb db in multiDbList)
                foreach (DatabaseMgr.MultiTable table in db.mTableList)
                    clbTables.Items.Add(table, table.mProcess);
        }

        private void InitializeComponent()
        {
            this.clbTables = new System.Windows.Forms.CheckedListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.clbTables.Location = new System.Drawing.Point(8, 8);
            this.clbTables.Size = new System.Drawing.Size(320, 304);
            this.clbTables.CheckOnClick = true;
            this.btnOK.Location = new System.Drawing.Point(172, 320);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.Location = new System.Drawing.Point(253, 320);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(336, 352);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.clbTables, this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Tables to copy";
            this.ResumeLayout(false);
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Each list item is the MultiTable object itself, so index i leads straight back to
            // the table whose flag it sets.
            for (int i = 0; i < clbTables.Items.Count; i++)
                ((DatabaseMgr.MultiTable)clbTables.Items[i]).mProcess = clbTables.GetItemChecked(i);
        }
    }
}
