using System;
using System.Windows.Forms;
using EllaNex.SerialLoader;

namespace EllaNex.TerminalInstaller
{
    /// <summary>
    /// Edits the user's settings: OK keeps the changes, Cancel none.
    /// </summary>
    internal class OptionsDialog : Form
    {
        private TableLayoutPanel tableLayoutPanel;
        private TextBox packageDirectoryTextBox;
        private Button packageDirectoryButton;
        private CheckBox manualLoadCheckBox;
        private CheckBox manualVerifyCheckBox;
        private CheckBox manualStartCheckBox;
        private CheckBox showLogCheckBox;
        private ComboBox loadBaudComboBox;
        private TextBox bootPasswordTextBox;
        private TextBox optionsPasswordTextBox;
        private CheckBox verifyEnableCheckBox;
        private NumericUpDown verifyLimitSecondsNumericUpDown;
        private CheckBox verifyRegistrationCheckBox;
        private CheckBox verifySignalCheckBox;
        private NumericUpDown verifySignalLevelNumericUpDown;
        private CheckBox verifyFixCheckBox;
        private CheckBox verifySatelliteCheckBox;
        private NumericUpDown verifySatelliteCountNumericUpDown;
        private CheckBox verifyGprs1RegistrationCheckBox;
        private CheckBox verifyGprs1SignalCheckBox;
        private NumericUpDown verifyGprs1SignalLevelNumericUpDown;
        private TextBox verifyGprs1ApnTextBox;
        private CheckBox verifyGprs2RegistrationCheckBox;
        private CheckBox verifyGprs2SignalCheckBox;
        private NumericUpDown verifyGprs2SignalLevelNumericUpDown;
        private TextBox verifyGprs2ApnTextBox;
        private FlowLayoutPanel buttonPanel;
        private Button okButton;
        private Button cancelButton;

        public OptionsDialog()
        {
            // The controls must exist before LoadSettings writes into them.
            InitializeComponent();
            LoadSettings();
        }

        #region Settings

        /// <summary>
        /// Copies Settings.Default into the controls. Assigning a NumericUpDown a value outside 0
        /// to its maximum throws: a stored satellite count of 33 fails against the maximum of 32.
        /// </summary>
        private void LoadSettings()
        {
            Properties.Settings settings = Properties.Settings.Default;

            packageDirectoryTextBox.Text = settings.PackageDirectory;
            manualLoadCheckBox.Checked = settings.ManualLoad;
            manualVerifyCheckBox.Checked = settings.ManualVerify;
            manualStartCheckBox.Checked = settings.ManualStart;
            showLogCheckBox.Checked = settings.ShowLog;
            // The text must match a listed rate exactly, or the drop-down list selects nothing.
            loadBaudComboBox.Text = settings.LoadBaud.ToString();
            // The boot password is kept encrypted with CRYPTKEY and shown decrypted for editing.
            bootPasswordTextBox.Text = Password.Decrypt(settings.BootPassword, TerminalInstallerForm.CRYPTKEY);
            optionsPasswordTextBox.Text = settings.OptionsPassword;
            verifyEnableCheckBox.Checked = settings.VerifyEnable;
            verifyLimitSecondsNumericUpDown.Value = settings.VerifyLimitSeconds;
            verifyRegistrationCheckBox.Checked = settings.VerifyRegistration;
            verifySignalCheckBox.Checked = settings.VerifySignal;
            verifySignalLevelNumericUpDown.Value = settings.VerifySignalLevel;
            verifyFixCheckBox.Checked = settings.VerifyFix;
            verifySatelliteCheckBox.Checked = settings.VerifySatellite;
            verifySatelliteCountNumericUpDown.Value = settings.VerifySatelliteCount;
            verifyGprs1RegistrationCheckBox.Checked = settings.VerifyGprs1Registration;
            verifyGprs1SignalCheckBox.Checked = settings.VerifyGprs1Signal;
            verifyGprs1SignalLevelNumericUpDown.Value = settings.VerifyGprs1SignalLevel;
            verifyGprs1ApnTextBox.Text = settings.VerifyGprs1Apn;
            verifyGprs2RegistrationCheckBox.Checked = settings.VerifyGprs2Registration;
            verifyGprs2SignalCheckBox.Checked = settings.VerifyGprs2Signal;
            verifyGprs2SignalLevelNumericUpDown.Value = settings.VerifyGprs2SignalLevel;
            verifyGprs2ApnTextBox.Text = settings.VerifyGprs2Apn;
        }

        /// <summary>
        /// Writes the controls back into Settings.Default in memory only; nothing here persists
        /// them. Cancel skips this handler, so the settings stay as they were.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            Properties.Settings settings = Properties.Settings.Default;

            settings.PackageDirectory = packageDirectoryTextBox.Text;
            settings.ManualLoad = manualLoadCheckBox.Checked;
            settings.ManualVerify = manualVerifyCheckBox.Checked;
            settings.ManualStart = manualStartCheckBox.Checked;
            settings.ShowLog = showLogCheckBox.Checked;
            // The drop-down list limits the text to the listed numeric rates.
            settings.LoadBaud = int.Parse(loadBaudComboBox.Text);
            // An empty box stores an empty string instead of encrypting it.
            settings.BootPassword = bootPasswordTextBox.Text.Length == 0 ? string.Empty : Password.Encrypt(bootPasswordTextBox.Text, TerminalInstallerForm.CRYPTKEY);
            settings.OptionsPassword = optionsPasswordTextBox.Text;
            settings.VerifyEnable = verifyEnableCheckBox.Checked;
            settings.VerifyLimitSeconds = (int)verifyLimitSecondsNumericUpDown.Value;
            settings.VerifyRegistration = verifyRegistrationCheckBox.Checked;
            settings.VerifySignal = verifySignalCheckBox.Checked;
            // Kept as a decimal with one place, such as 45.5 dBHz. The other levels are whole
            // numbers cast to int.
            settings.VerifySignalLevel = verifySignalLevelNumericUpDown.Value;
            settings.VerifyFix = verifyFixCheckBox.Checked;
            settings.VerifySatellite = verifySatelliteCheckBox.Checked;
            settings.VerifySatelliteCount = (int)verifySatelliteCountNumericUpDown.Value;
            settings.VerifyGprs1Registration = verifyGprs1RegistrationCheckBox.Checked;
            settings.VerifyGprs1Signal = verifyGprs1SignalCheckBox.Checked;
            settings.VerifyGprs1SignalLevel = (int)verifyGprs1SignalLevelNumericUpDown.Value;
            settings.VerifyGprs1Apn = verifyGprs1ApnTextBox.Text;
            settings.VerifyGprs2Registration = verifyGprs2RegistrationCheckBox.Checked;
            settings.VerifyGprs2Signal = verifyGprs2SignalCheckBox.Checked;
            settings.VerifyGprs2SignalLevel = (int)verifyGprs2SignalLevelNumericUpDown.Value;
            settings.VerifyGprs2Apn = verifyGprs2ApnTextBox.Text;
        }

        private void packageDirectoryButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.SelectedPath = packageDirectoryTextBox.Text;

            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                packageDirectoryTextBox.Text = folderBrowserDialog.SelectedPath;
            }

            // Disposed whatever the user chose, because forms shown with ShowDialog are not
            // disposed on close.
            folderBrowserDialog.Dispose();
        }

        #endregion

        #region Component Designer

        /// <summary>
        /// Each AddRow call takes the next table row and fills its columns left to right, so rows
        /// appear in call order. The button panel spans all three columns.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.packageDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.packageDirectoryButton = new System.Windows.Forms.Button();
            this.manualLoadCheckBox = NewCheckBox("Manual load");
            this.manualVerifyCheckBox = NewCheckBox("Manual verify");
            this.manualStartCheckBox = NewCheckBox("Manual start");
            this.showLogCheckBox = NewCheckBox("Show session log");
            this.loadBaudComboBox = new System.Windows.Forms.ComboBox();
            this.bootPasswordTextBox = new System.Windows.Forms.TextBox();
            this.optionsPasswordTextBox = new System.Windows.Forms.TextBox();
            this.verifyEnableCheckBox = NewCheckBox("Verify when installing");
            this.verifyLimitSecondsNumericUpDown = NewNumericUpDown(3600, 0);
            this.verifyRegistrationCheckBox = NewCheckBox("IDP registration");
            this.verifySignalCheckBox = NewCheckBox("IDP signal above (dBHz)");
            this.verifySignalLevelNumericUpDown = NewNumericUpDown(100, 1);
            this.verifyFixCheckBox = NewCheckBox("GPS fix");
            this.verifySatelliteCheckBox = NewCheckBox("GPS satellites, at least");
            this.verifySatelliteCountNumericUpDown = NewNumericUpDown(32, 0);
            this.verifyGprs1RegistrationCheckBox = NewCheckBox("GPRS 1 registration");
            this.verifyGprs1SignalCheckBox = NewCheckBox("GPRS 1 signal above (RSSI)");
            this.verifyGprs1SignalLevelNumericUpDown = NewNumericUpDown(31, 0);
            this.verifyGprs1ApnTextBox = new System.Windows.Forms.TextBox();
            this.verifyGprs2RegistrationCheckBox = NewCheckBox("GPRS 2 registration");
            this.verifyGprs2SignalCheckBox = NewCheckBox("GPRS 2 signal above (RSSI)");
            this.verifyGprs2SignalLevelNumericUpDown = NewNumericUpDown(31, 0);
            this.verifyGprs2ApnTextBox = new System.Windows.Forms.TextBox();
            this.buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.ColumnCount = 3;
            this.tableLayoutPanel.Padding = new System.Windows.Forms.Padding(8);
            AddRow(NewLabel("Package folder"), this.packageDirectoryTextBox, this.packageDirectoryButton);
            AddRow(this.manualLoadCheckBox);
            AddRow(this.manualVerifyCheckBox);
            AddRow(this.manualStartCheckBox);
            AddRow(this.showLogCheckBox);
            AddRow(NewLabel("Load baud rate"), this.loadBaudComboBox);
            AddRow(NewLabel("Boot password"), this.bootPasswordTextBox);
            AddRow(NewLabel("Options password"), this.optionsPasswordTextBox);
            AddRow(this.verifyEnableCheckBox);
            AddRow(NewLabel("Verify time limit (s)"), this.verifyLimitSecondsNumericUpDown);
            AddRow(this.verifyRegistrationCheckBox);
            AddRow(this.verifySignalCheckBox, this.verifySignalLevelNumericUpDown);
            AddRow(this.verifyFixCheckBox);
            AddRow(this.verifySatelliteCheckBox, this.verifySatelliteCountNumericUpDown);
            AddRow(this.verifyGprs1RegistrationCheckBox);
            AddRow(this.verifyGprs1SignalCheckBox, this.verifyGprs1SignalLevelNumericUpDown);
            AddRow(NewLabel("GPRS 1 APN"), this.verifyGprs1ApnTextBox);
            AddRow(this.verifyGprs2RegistrationCheckBox);
            AddRow(this.verifyGprs2SignalCheckBox, this.verifyGprs2SignalLevelNumericUpDown);
            AddRow(NewLabel("GPRS 2 APN"), this.verifyGprs2ApnTextBox);
            AddRow(this.buttonPanel);
            this.tableLayoutPanel.SetColumnSpan(this.buttonPanel, 3);
            // 
            // packageDirectoryTextBox
            // 
            this.packageDirectoryTextBox.Width = 260;
            // 
            // packageDirectoryButton
            // 
            this.packageDirectoryButton.AutoSize = true;
            this.packageDirectoryButton.Text = "...";
            this.packageDirectoryButton.Click += new System.EventHandler(this.packageDirectoryButton_Click);
            // 
            // loadBaudComboBox
            // 
            this.loadBaudComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.loadBaudComboBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            // 
            // bootPasswordTextBox
            // 
            this.bootPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // optionsPasswordTextBox
            // 
            this.optionsPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // buttonPanel
            // 
            this.buttonPanel.AutoSize = true;
            this.buttonPanel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.buttonPanel.Controls.Add(this.okButton);
            this.buttonPanel.Controls.Add(this.cancelButton);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Text = "Cancel";
            // 
            // OptionsDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.tableLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Options";
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void AddRow(params Control[] controls)
        {
            // The post-increment gives the first call row 0, and each call grows RowCount by one.
            int row = this.tableLayoutPanel.RowCount++;
            for (int column = 0; column < controls.Length; column++)
            {
                // Left anchoring keeps each control at its own size, aligned to the cell's left
                // edge.
                controls[column].Anchor = System.Windows.Forms.AnchorStyles.Left;
                this.tableLayoutPanel.Controls.Add(controls[column], column, row);
            }
        }

        private static Label NewLabel(string text)
        {
            Label label = new System.Windows.Forms.Label();
            label.AutoSize = true;
            label.Text = text;
            return label;
        }

        private static CheckBox NewCheckBox(string text)
        {
            CheckBox checkBox = new System.Windows.Forms.CheckBox();
            checkBox.AutoSize = true;
            checkBox.Text = text;
            return checkBox;
        }

        /// <summary>
        /// Minimum stays at its default of 0, so the range runs from 0 to maximum. One decimal
        /// place allows tenths, so (100, 1) gives 0.0 to 100.0.
        /// </summary>
        private static NumericUpDown NewNumericUpDown(int maximum, int decimalPlaces)
        {
            NumericUpDown numericUpDown = new System.Windows.Forms.NumericUpDown();
            numericUpDown.Maximum = maximum;
            numericUpDown.DecimalPlaces = decimalPlaces;
            numericUpDown.Width = 70;
            return numericUpDown;
        }

        #endregion
    }
}
