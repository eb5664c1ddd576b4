/*
 * Shows a fixed-size dialog with the resource terms, a checkbox and text box for a custom
 * connection string, and an Install button that runs BridarixDatabaseInstaller and reports the
 * outcome in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRIDARIX
{
    /// <summary>
    /// The installer's main window: the terms, the connection choice and Install
    /// </summary>
    public class frmMain : Form
    {
        private TextBox txtTerms;
        private CheckBox chkCustomConnection;
        private TextBox txtConnectionString;
        private Button btnInstall;

        public frmMain()
        {
            InitializeComponent();
            txtTerms.Text = Properties.Resources.TermAndConditions;
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            try
            {
                SqlDatabaseInstaller installer = new BridarixDatabaseInstaller();
                // The text box is passed even when the box is unchecked; a false result shows
                // nothing.
                if (installer.Install(chkCustomConnection.Checked, txtConnectionString.Text))
                {
                    MessageBox.Show("The BridaRix service pack has been installed.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.txtTerms = new TextBox();
            this.chkCustomConnection = new CheckBox();
            this.txtConnectionString = new TextBox();
            this.btnInstall = new Button();
            this.SuspendLayout();
            // 
            // txtTerms
            // 
            this.txtTerms.Location = new Point(12, 12);
            this.txtTerms.Multiline = true;
            this.txtTerms.Name = "txtTerms";
            this.txtTerms.ReadOnly = true;
            this.txtTerms.ScrollBars = ScrollBars.Vertical;
            this.txtTerms.Size = new Size(496, 260);
            this.txtTerms.TabStop = false;
            // 
            // chkCustomConnection
            // 
            this.chkCustomConnection.Location = new Point(12, 284);
            this.chkCustomConnection.Name = "chkCustomConnection";
            this.chkCustomConnection.Size = new Size(496, 20);
            this.chkCustomConnection.Text = "Use a custom server connection string:";
            // 
            // txtConnectionString
            // 
            this.txtConnectionString.Location = new Point(12, 308);
            this.txtConnectionString.Name = "txtConnectionString";
            this.txtConnectionString.Size = new Size(496, 20);
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new Point(418, 340);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new Size(90, 28);
            this.btnInstall.Text = "Install";
            this.btnInstall.Click += new EventHandler(this.btnInstall_Click);
            // 
            // frmMain
            // 
            this.ClientSize = new Size(520, 380);
            this.Controls.AddRange(new Control[] { this.txtTerms, this.chkCustomConnection, this.txtConnectionString, this.btnInstall });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BridaRix Service Pack 2023.12";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
