using System.Windows.Forms;

namespace EllaNex.TerminalInstaller
{
    /// <summary>
    /// Asks for the options password before the options open.
    /// </summary>
    internal class OptionsPasswordDialog : Form
    {
        private TextBox passwordTextBox;
        private Button okButton;
        private Button cancelButton;

        public OptionsPasswordDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the typed text unchanged; the options handler compares it exactly with the
        /// stored options password.
        /// </summary>
        public string Password
        {
            get { return passwordTextBox.Text; }
        }

        private void InitializeComponent()
        {
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(12, 12);
            this.passwordTextBox.Size = new System.Drawing.Size(200, 20);
            this.passwordTextBox.UseSystemPasswordChar = true;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(56, 42);
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.Text = "OK";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(137, 42);
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.Text = "Cancel";
            // 
            // OptionsPasswordDialog
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(224, 77);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Options Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
