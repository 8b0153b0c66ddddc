/*
 * Drives a serial-port window that loads a package file onto a connected terminal, verifies it,
 * starts it, and logs each step. Opening a session opens the port and runs a Booter. The Load and
 * Verify actions stop that booter and run a Loader or Verifier on the same port. Every completion
 * returns through CompleteThreadSafe, which disposes the worker, restarts the booter, and either
 * reports the result or, during an install, chains to the next step through DoNextInstallAction.
 * Worker events may arrive off the UI thread, so each handler re-posts itself with BeginInvoke
 * before touching controls. EnableMenuItems recomputes all button states from the form's fields,
 * and a finished install appends one line to a CSV history file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Media;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EllaNex.SerialLoader;

namespace EllaNex.TerminalInstaller
{
    /// <summary>
    /// Session state lives in the fields below. EnableMenuItems decides which buttons are usable
    /// from whether _serialPort, _booter, _loader and _verifier are null and whether _installTime
    /// equals DateTime.MinValue, so those fields must be nulled or reset as soon as their activity
    /// ends.
    /// </summary>
    public class TerminalInstallerForm : Form
    {
        #region Constants and fields

        /// <summary>
        /// File name of the install history CSV, combined with the folder from GetCsvFilePath.
        /// </summary>
        private const string CSVFILE = "TerminalInstaller.csv";
        // The key container that keeps the RSA key pair for the boot password in the user's key store
        internal const string CRYPTKEY = "EllaNex.TerminalInstaller";

        /// <summary>
        /// The single port shared by the booter, loader and verifier. It is null whenever no
        /// session is open, which EnableMenuItems treats as disconnected.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Runs on the open port between actions. StartLoader and StartVerifier stop it before
        /// taking the port, and CompleteThreadSafe starts it again afterwards.
        /// </summary>
        private Booter _booter;
        /// <summary>
        /// Non-null only while a verify runs; StopLoadOrVerify disposes and nulls it when the
        /// verify completes.
        /// </summary>
        private Verifier _verifier;
        /// <summary>
        /// Non-null only while a load runs; StopLoadOrVerify disposes and nulls it and hides the
        /// progress bar.
        /// </summary>
        private Loader _loader;
        /// <summary>
        /// Next large-icon frame to show; AnimateProgressIcon keeps it between 4 and the image
        /// count.
        /// </summary>
        private int _progressIconIndex;
        /// <summary>
        /// Built by InitializeFont from the log box font. AppendTextBold switches between this font
        /// and _boldFont around each bold append.
        /// </summary>
        private Font _regularFont;
        private Font _boldFont;
        /// <summary>
        /// Start of the current action, used for the elapsed "mm:ss" shown in status text. While it
        /// is still DateTime.MinValue, ElapsedTime returns an empty string.
        /// </summary>
        private DateTime _actionTime;
        /// <summary>
        /// Start of a full install. DateTime.MinValue means no install is running; Failed and the
        /// final step of Succeeded reset it to that value.
        /// </summary>
        private DateTime _installTime;
        /// <summary>
        /// Last action started. DoNextInstallAction reads it to choose the next step, and
        /// CompleteThreadSafe and Succeeded read it to word the result message.
        /// </summary>
        private ActionTypeEnum _actionType;
        /// <summary>
        /// Package directory last applied to the combo box. It starts null, so the first
        /// RefreshOptions call always lists the packages.
        /// </summary>
        private string _packageDirectory;
        /// <summary>
        /// Full path of the package chosen by the last StartLoader call. It is set before the file
        /// is checked and is later used by the verifier and for the CSV hash and name.
        /// </summary>
        private string _packagePath;
        /// <summary>
        /// Watches the package directory for created or deleted package files.
        /// RefreshPackageComboBox sets its path and turns on events.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// Mobile ID reported by the verifier and written to the CSV line; cleared when an install
        /// starts.
        /// </summary>
        private string _mobileID;
        /// <summary>
        /// Terminal ID reported by the loader and handed to the next verifier; cleared when an
        /// install starts.
        /// </summary>
        private string _terminalID;
        /// <summary>
        /// The open history window, or null. The history button focuses an open window instead of
        /// creating a second one.
        /// </summary>
        private InstallHistoryDialog _installHistoryDialog;
        /// <summary>
        /// Size of the last closed history window, reapplied when it reopens. It stays Size.Empty
        /// until a window has been closed.
        /// </summary>
        private Size _installHistoryDialogSize;
        /// <summary>
        /// Starts as Success so that the constructor's SetState(Idle) sees a change and sets the
        /// first status icon.
        /// </summary>
        private StateEnum _state = StateEnum.Success;
        /// <summary>
        /// Log visibility last applied by RefreshOptions. It is compared with the ShowLog setting
        /// to detect a toggle.
        /// </summary>
        private bool _showLog = true;
        /// <summary>
        /// Status format string, which may contain {0} for elapsed time. It is reformatted on every
        /// timer tick.
        /// </summary>
        private string _statusText = string.Empty;

        private IContainer components;
        private ToolStrip sessionToolStrip;
        private ToolStripButton connectToolStripButton;
        private ToolStripButton disconnectToolStripButton;
        private ToolStripComboBox portToolStripComboBox;
        /// <summary>
        /// Images 0–3 match the StateEnum values Idle, Success, Warning and Failed, and images 4–15
        /// are animation frames, following the key order set in InitializeComponent.
        /// </summary>
        internal ImageList largeImageList;
        internal Panel statusPanel;
        internal PictureBox statusIconPictureBox;
        internal Label statusTextLabel;
        internal Label StatusIconLabel;
        /// <summary>
        /// Ticks every 250 ms while an action runs, advancing the icon animations and the
        /// elapsed-time text.
        /// </summary>
        internal System.Windows.Forms.Timer updateTimer;
        private TableLayoutPanel tableLayoutPanel;
        private GroupBox sessionGroupBox;
        private GroupBox packageGroupBox;
        private GroupBox actionGroupBox;
        private ComboBox packageComboBox;
        private ToolStrip statusToolStrip;
        private ToolStripButton loadToolStripButton;
        private ToolStripButton cancelToolStripButton;
        private ToolStripProgressBar toolStripProgressBar;
        private ToolStripButton verifyToolStripButton;
        private GroupBox statusGroupBox;
        private ToolStripButton startToolStripButton;
        private GroupBox logGroupBox;
        internal RichTextBox logTextBox;
        private ToolStripButton optionsToolStripButton;
        private ToolStripButton installToolStripButton;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem contextSaveAsToolStripMenuItem;
        private ToolStripMenuItem contextCopyToolStripMenuItem;
        private ToolStripMenuItem contextClearToolStripMenuItem;
        private ToolStrip detailsToolStrip;
        private ToolStripButton installHistoryToolStripButton;
        private ToolStripButton sessionLogToolStripButton;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private StatusStrip statusStrip;
        private ToolStripSeparator toolStripSeparator4;
        private ColumnHeader ColumnHeader1;
        private ColumnHeader ColumnHeader2;
        /// <summary>
        /// Row icon layout used by the list: 0 pending, 1 done, 3 failed, and 4 and above animated
        /// frames.
        /// </summary>
        internal ImageList smallImageList;
        /// <summary>
        /// One list holds either load rows or verify rows. Each row's Tag stores its Loader or
        /// Verifier type enum, which is how later state events find the row to update.
        /// </summary>
        internal NoFlickerListView loadListView;

        #endregion

        #region Constructor

        public TerminalInstallerForm()
        {
            // Picks the UI culture for resources from the current culture's language. "es" and
            // "ru" use the neutral culture, "pt" keeps the full current culture including its
            // region, and any other language leaves the UI culture unchanged. This runs before
            // InitializeComponent so that the localized resources load in the chosen culture.
            switch (Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName)
            {
                case "es":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("es");
                    break;
                case "pt":
                    Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                    break;
                case "ru":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru");
                    break;
            }

            InitializeComponent();
            // Runs before any setting is read, so a reset caused by a changed assembly happens
            // before the title, version and options below are applied.
            LoadSettings();

            if (!string.IsNullOrEmpty(Properties.Settings.Default.Title))
            {
                Text = Properties.Settings.Default.Title;
            }

            if (Properties.Settings.Default.VersionMajor != 0 || Properties.Settings.Default.VersionMinor != 0)
            {
                // The minor number is divided by ten. For example, major 2 and minor 3 give 2.3,
                // and the title becomes "<title> 2.3" with one decimal place.
                double version = Properties.Settings.Default.VersionMajor + Properties.Settings.Default.VersionMinor / 10d;
                Text = string.Format("{0} {1:f1}", Text, version);
            }

            if (Properties.Settings.Default.OptionsDisable)
            {
                optionsToolStripButton.Visible = false;
                toolStripSeparator3.Visible = false;
            }

            // The default package directory is chosen and the watcher created before
            // RefreshOptions(true), because that first refresh lists the packages and points the
            // watcher at the directory.
            InitializePackageDir();
            InitializeFileSystemWatcher();
            RefreshOptions(true);

            sessionToolStrip.Renderer = new CustomToolStripRenderer();
            statusToolStrip.Renderer = new CustomToolStripRenderer();
            detailsToolStrip.Renderer = new CustomToolStripRenderer();

            // The fonts must exist before anything is appended bold to the log.
            InitializeFont();
            // Selecting the saved port here raises SelectedIndexChanged, which stores the port
            // setting again and recomputes the buttons.
            InitializePorts();
            SetState(StateEnum.Idle, CommonResource.Disconnected);
            EnableMenuItems();
            ResizeToolStrip();
        }

        #endregion

        #region User controls

        #region Control - connectToolStripButton

        // Opens session
        private void connectToolStripButton_Click(object sender, EventArgs e)
        {
            // Checked mirrors "connected", as set by EnableMenuItems, so a click while a session
            // is already open does nothing.
            if (!connectToolStripButton.Checked)
            {
                OpenSession();
            }
        }

        #endregion

        #region Control - disconnectToolStripButton

        // Closes session
        private void disconnectToolStripButton_Click(object sender, EventArgs e)
        {
            // Checked means already disconnected, so a repeated click is ignored.
            if (!disconnectToolStripButton.Checked)
            {
                CloseSession();
            }
        }

        #endregion

        #region Control - portToolStripComboBox

        // Selected port change
        private void portToolStripComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the chosen port immediately; the settings are written to disk when the form
            // closes.
            Properties.Settings.Default.Port = portToolStripComboBox.SelectedItem.ToString();

            EnableMenuItems();
        }

        #endregion

        #region Control - optionsToolStripButton

        // Show options dialog
        private void optionsToolStripButton_Click(object sender, EventArgs e)
        {
            // Prompts only when an options password is set. The entry must equal it exactly
            // (ordinal, case-sensitive); a mismatch plays the exclamation sound and leaves the
            // options closed.
            if (Properties.Settings.Default.OptionsPassword.Length > 0)
            {
                OptionsPasswordDialog optionsPasswordDialog = new OptionsPasswordDialog();

                if (optionsPasswordDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                string optionsPassword = optionsPasswordDialog.Password;

                if (!optionsPassword.Equals(Properties.Settings.Default.OptionsPassword))
                {
                    SystemSounds.Exclamation.Play();

                    return;
                }
            }

            OptionsDialog optionsDialog = new OptionsDialog();

            if (optionsDialog.ShowDialog() == DialogResult.OK)
            {
                // Only a changed log visibility or package directory is applied, because
                // RefreshOptions compares each with its last applied value.
                RefreshOptions();
            }
        }

        #endregion

        #region Control - packageComboBox

        // Package selection changed
        private void packageComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            PackageFile packageFile = (PackageFile)packageComboBox.SelectedItem;

            // RefreshPackageComboBox later compares this saved text with file names without
            // extension. A selection is restored only when the two are equal.
            Properties.Settings.Default.PackageFile = packageFile.ToString();

            EnableMenuItems();
        }

        #endregion

        // Install button click
        private void installToolStripButton_Click(object sender, EventArgs e)
        {
            // Setting _installTime marks an install as running. _actionType is set to None so that
            // DoNextInstallAction begins with Load. The IDs are cleared so the CSV line cannot
            // carry values from an earlier terminal.
            if (!installToolStripButton.Checked)
            {
                _installTime = DateTime.Now;
                _actionType = ActionTypeEnum.None;
                _mobileID = string.Empty;
                _terminalID = string.Empty;

                AppendDetails(CommonResource.Installing);
                InitializeLoadListView();
                DoNextInstallAction();
            }
        }

        #region Control - loadToolStripButton

        // Load button click
        private void loadToolStripButton_Click(object sender, EventArgs e)
        {
            // Both the checked state and the ManualLoad setting are tested again here, even though
            // EnableMenuItems already disables the button in those cases.
            if (!loadToolStripButton.Checked && Properties.Settings.Default.ManualLoad)
            {
                InitializeLoadListView();
                StartLoader();
            }
        }

        #endregion

        #region Control - verifyToolStripButton

        // Verify button click
        private void verifyToolStripButton_Click(object sender, EventArgs e)
        {
            // Manual verify clears the list and runs a verifier with the full configured checks,
            // because _installTime is DateTime.MinValue outside an install.
            if (!verifyToolStripButton.Checked && Properties.Settings.Default.ManualVerify)
            {
                InitializeVerifyListView();
                StartVerifier();
            }
        }

        #endregion

        #region Control - startToolStripButton

        // Start button click
        private void startToolStripButton_Click(object sender, EventArgs e)
        {
            // Start works only while a booter is running; see Start.
            if (!startToolStripButton.Checked && Properties.Settings.Default.ManualStart)
            {
                Start();
            }
        }

        #endregion

        #region Control - cancelToolStripButton

        // Cancel button click
        private void cancelToolStripButton_Click(object sender, EventArgs e)
        {
            if (!cancelToolStripButton.Checked)
            {
                // Marking Checked records that a cancel was requested. EnableMenuItems sets it
                // back to false the next time it runs.
                cancelToolStripButton.Checked = true;

                // This only asks the running loader or verifier to abort; their objects stay alive
                // until StopLoadOrVerify runs.
                AbortLoadOrVerify();
            }
        }

        #endregion

        #region Control - installHistoryToolStripButton

        // Install History button click
        private void installHistoryToolStripButton_Click(object sender, EventArgs e)
        {
            // At most one history window exists at a time; a second click brings the open one to
            // the front.
            if (_installHistoryDialog == null)
            {
                OpenInstallHistoryDialog();
            }
            else
            {
                _installHistoryDialog.Focus();
            }
        }

        #endregion

        #region Control - logToolStripButton

        // Session Log button click
        private void logToolStripButton_Click(object sender, EventArgs e)
        {
            // The toggled setting then differs from _showLog, which makes RefreshOptions redo the
            // layout.
            Properties.Settings.Default.ShowLog = !Properties.Settings.Default.ShowLog;

            RefreshOptions();
        }

        #endregion

        #region Log context menu

        private void contextSaveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Returns null when the menu was not opened from a RichTextBox, in which case nothing
            // happens.
            RichTextBox richTextBox = GetContextTextBox(sender);

            if (richTextBox == null)
            {
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = "txt";
            saveFileDialog.Filter = "Text files|*.txt|All files|*.*";

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Saves the log as plain text. Any error is shown in a message box titled with
                    // the form text.
                    richTextBox.SaveFile(saveFileDialog.FileName, RichTextBoxStreamType.PlainText);
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void contextCopyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RichTextBox richTextBox = GetContextTextBox(sender);

            if (richTextBox == null)
            {
                return;
            }

            // With no selection, the whole log is copied.
            if (richTextBox.SelectionLength == 0)
            {
                richTextBox.SelectAll();
            }

            richTextBox.Copy();

            // Collapses the selection to the end of the text. MaxLength is clamped to the text
            // length, so the caret lands after the last character.
            richTextBox.Select(richTextBox.MaxLength, 0);
        }

        private void contextClearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RichTextBox richTextBox = GetContextTextBox(sender);

            if (richTextBox == null)
            {
                return;
            }

            richTextBox.Clear();
        }

        /// <summary>
        /// Walks from the clicked menu item to its owning ContextMenuStrip and then to the control
        /// the menu was opened on. It returns null if any step is not of the expected type.
        /// </summary>
        private RichTextBox GetContextTextBox(object sender)
        {
            ToolStripDropDownItem menuItem = sender as ToolStripDropDownItem;

            if (menuItem != null)
            {
                ContextMenuStrip contextMenuStrip = menuItem.Owner as ContextMenuStrip;

                if (contextMenuStrip != null)
                {
                    return contextMenuStrip.SourceControl as RichTextBox;
                }
            }

            return null;
        }

        #endregion

        // Timer tick
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // Each 250 ms tick advances the large status icon and every animated list row by one
            // frame.
            AnimateProgressIcon();
            AnimateProgressIcons(loadListView);
        }

        #endregion

        #region Window handling

        // Window shown
        private void TerminalInstallerForm_Shown(object sender, EventArgs e)
        {
            // ShowHistory remembers whether the history window was open, so it reopens at startup.
            if (Properties.Settings.Default.ShowHistory)
            {
                OpenInstallHistoryDialog();
            }
        }

        // Window is closing
        private void TerminalInstallerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings are saved first. CloseSession then aborts any running action, stops the
            // booter and closes the port.
            Properties.Settings.Default.Save();
            CloseSession();
        }

        // Toolstrip resize
        private void statusStrip_Resize(object sender, EventArgs e)
        {
            // Keeps the progress bar sized to the status strip whenever the strip changes size.
            ResizeToolStrip();
        }

        #endregion

        #region Initialization

        // Reset settings when the assembly file has changed
        private void LoadSettings()
        {
            // Compares the executable's last write time with the stored AssemblyDate. A difference
            // of more than 2 seconds resets every setting to its default and stores the new time.
            // For example, 1.5 s apart keeps the settings, while 3 s apart resets them.
            FileInfo assemblyFileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            double differenceSeconds = assemblyFileInfo.LastWriteTimeUtc.Subtract(Properties.Settings.Default.AssemblyDate).TotalSeconds;

            if (Math.Abs(differenceSeconds) > 2d)
            {
                Properties.Settings.Default.Reset();
                Properties.Settings.Default.AssemblyDate = assemblyFileInfo.LastWriteTimeUtc;
                Properties.Settings.Default.Save();
            }
        }

        // Initialize package directory if none is set
        private void InitializePackageDir()
        {
            // Only a blank or whitespace-only setting is replaced. The candidate is a "Packages"
            // folder next to the application folder, and it is used only if it exists. For
            // example, startup path A\bin gives A\Packages.
            if (Properties.Settings.Default.PackageDirectory.Trim().Length == 0)
            {
                string parentPath = Path.GetDirectoryName(Application.StartupPath);

                if (parentPath != null)
                {
                    string packagePath = Path.Combine(parentPath, "Packages");

                    if (Directory.Exists(packagePath))
                    {
                        Properties.Settings.Default.PackageDirectory = packagePath;
                    }
                }
            }
        }

        // Initialize package file watcher
        private void InitializeFileSystemWatcher()
        {
            // Only creation and deletion of files matching the same pattern used for listing are
            // watched. The watcher raises no events until RefreshPackageComboBox sets its Path and
            // enables it.
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Filter = "*.idppkg";
            _fileSystemWatcher.Created += new FileSystemEventHandler(PackageChangeEvent);
            _fileSystemWatcher.Deleted += new FileSystemEventHandler(PackageChangeEvent);
        }

        // Initialize font to log text box
        private void InitializeFont()
        {
            // Takes the family and size from the log box's current selection font, so bold and
            // regular text differ only in style.
            Font font = logTextBox.SelectionFont;

            _regularFont = new Font(font.FontFamily, font.Size, FontStyle.Regular);
            _boldFont = new Font(font.FontFamily, font.Size, FontStyle.Bold);
        }

        // Initialize list of ports
        private void InitializePorts()
        {
            // Port names of the form COM plus a number sort by that number, so COM3 comes before
            // COM10, which a plain string comparison would reverse. If either name is not of that
            // form, they are compared as strings.
            List<string> portList = new List<string>(SerialPort.GetPortNames());

            portList.Sort(
                delegate(string a, string b)
            {
                int aInt;
                int bInt;

                if (a.StartsWith("COM") && int.TryParse(a.Substring(3), out aInt)
                && b.StartsWith("COM") && int.TryParse(b.Substring(3), out bInt))
                {
                    return aInt.CompareTo(bInt);
                }

                return a.CompareTo(b);
            }
            );

            portToolStripComboBox.Items.AddRange(portList.ToArray());

            // With no saved port, nothing is selected. FindString matches a prefix without regard
            // to case and returns -1 when nothing matches, which also leaves nothing selected.
            if (string.IsNullOrEmpty(Properties.Settings.Default.Port))
            {
                portToolStripComboBox.SelectedIndex = -1;
            }
            else
            {
                portToolStripComboBox.SelectedIndex = portToolStripComboBox.FindString(Properties.Settings.Default.Port);
            }
        }

        // Initialize load list view
        private void InitializeLoadListView()
        {
            // Removes the rows of any earlier load or verify so the new load's rows start from an
            // empty list.
            loadListView.Items.Clear();
        }

        // Initialize load list view item
        private void InitializeLoadListViewItem(Loader.LoadTypeEnum loadType, string text)
        {
            // Each row shows the component name, status Pending and icon 0. The Tag holds the load
            // type so LoadStateEventThreadSafe can find the row later.
            ListViewItem listViewItem = loadListView.Items.Add(text);
            listViewItem.Tag = loadType;
            listViewItem.SubItems.Add(CommonResource.Pending);
            listViewItem.ImageIndex = 0;
        }

        // Initialize verify list view
        private void InitializeVerifyListView()
        {
            loadListView.Items.Clear();
        }

        // Initialize verify list view item
        private void InitializeVerifyListViewItem(Verifier.VerifyTypeEnum verifyType, string text)
        {
            // The status subitem is first created with the row text and then overwritten with
            // Pending, so the row ends like a load row: name, Pending, icon 0.
            ListViewItem listViewItem = loadListView.Items.Add(text);
            listViewItem.Tag = verifyType;
            listViewItem.SubItems.Add(text);
            listViewItem.SubItems[1].Text = CommonResource.Pending;
            listViewItem.ImageIndex = 0;
        }

        // Verifying the load list view
        private void ResetVerifyListView()
        {
            // Puts every row into the verifying state with the first animated frame, so the timer
            // animates all of them.
            foreach (ListViewItem listViewItem in loadListView.Items)
            {
                listViewItem.SubItems[1].Text = CommonResource.Verifying;
                listViewItem.ImageIndex = 4;
            }
        }

        #endregion

        #region Helpers - Toolstrip

        // Refresh options menu item checked state and package combo box
        private void RefreshOptions(bool startup = false)
        {
            // The layout is redone only at startup or when the log visibility has changed since
            // the last call.
            if (startup || Properties.Settings.Default.ShowLog != _showLog)
            {
                logGroupBox.Visible = Properties.Settings.Default.ShowLog;
                tableLayoutPanel.PerformLayout();

                // Clearing MaximumSize lets the form grow again when the log is shown. Switching
                // to GrowAndShrink makes the form fit its content, and switching back to GrowOnly
                // lets the user enlarge it afterwards.
                MaximumSize = new Size(0, 0);
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;

                if (!Properties.Settings.Default.ShowLog)
                {
                    // With the log hidden, the width is pinned to the current width and the height
                    // is left unlimited.
                    MaximumSize = new Size(Width, int.MaxValue);
                }

                _showLog = Properties.Settings.Default.ShowLog;
            }

            // Packages are listed again only when the directory setting changed. The first call
            // always lists them because _packageDirectory starts null.
            if (Properties.Settings.Default.PackageDirectory != _packageDirectory)
            {
                RefreshPackageComboBox();

                _packageDirectory = Properties.Settings.Default.PackageDirectory;
            }

            // The arrow marker shows which way the button will fold the log: " <<" while it is
            // shown, " >>" while it is hidden.
            sessionLogToolStripButton.Text = CommonResource.SessionLog + (_showLog ? " <<" : " >>");
            EnableMenuItems();
        }

        // Resize the last tool strip
        private void ResizeToolStrip()
        {
            // The progress bar spans the strip's width less 40 pixels.
            toolStripProgressBar.Width = statusStrip.Width - 40;
        }

        #endregion

        #region Helpers - Other

        // Open install history dialog
        private void OpenInstallHistoryDialog()
        {
            // Recording true here means the window reopens at the next start unless the user
            // closes it.
            Properties.Settings.Default.ShowHistory = true;

            _installHistoryDialog = new InstallHistoryDialog();

            // The dialog is placed directly under the main window. For example, a form at Y 300
            // with height 400 puts the dialog at Y 700, but only when the screen height exceeds
            // 700; otherwise the dialog keeps its default start position.
            Point location = Location;
            location.Offset(0, Height);

            if (Screen.GetBounds(this).Height > location.Y)
            {
                _installHistoryDialog.StartPosition = FormStartPosition.Manual;
                _installHistoryDialog.Location = location;
            }

            if (_installHistoryDialogSize != Size.Empty)
            {
                _installHistoryDialog.Size = _installHistoryDialogSize;
            }

            // The close handler clears _installHistoryDialog so the button can open a new window.
            // The Owner setting keeps the window tied to the main form.
            _installHistoryDialog.FormClosed += new FormClosedEventHandler(_installHistoryDialog_FormClosed);
            _installHistoryDialog.Owner = this;
            _installHistoryDialog.Show();
        }

        // InstallHistoryDialog form closed
        private void _installHistoryDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The size is saved before the field is cleared so the next window opens at the same
            // size.
            Properties.Settings.Default.ShowHistory = false;

            _installHistoryDialogSize = _installHistoryDialog.Size;

            _installHistoryDialog = null;
        }

        // Package file created or deleted
        private void PackageChangeEvent(object sender, FileSystemEventArgs e)
        {
            // FileSystemWatcher events come from a worker thread, so the refresh is re-posted to
            // the UI thread.
            PackageChangeThreadSafe();
        }

        // Package file created or deleted (thread-safe)
        private void PackageChangeThreadSafe()
        {
            try
            {
                // When the form has been disposed, the ObjectDisposedException is swallowed and
                // the late event is dropped.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new PackageChangeDelegate(PackageChangeThreadSafe));
                }
                else
                {
                    RefreshPackageComboBox();
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Refresh package combo box
        private void RefreshPackageComboBox()
        {
            // Clearing the list and recomputing the buttons first disables package-dependent
            // actions at once, even when the directory no longer exists.
            packageComboBox.Items.Clear();

            EnableMenuItems();

            if (Directory.Exists(Properties.Settings.Default.PackageDirectory))
            {
                // The watcher follows the current directory and is turned on only when the
                // directory exists.
                _fileSystemWatcher.Path = Properties.Settings.Default.PackageDirectory;
                _fileSystemWatcher.EnableRaisingEvents = true;

                DirectoryInfo directoryInfo = new DirectoryInfo(Properties.Settings.Default.PackageDirectory);
                PackageFile selectedPackageFile = null;

                // Lists only the top level of the directory, one combo entry per package file.
                foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles("*.idppkg"))
                {
                    PackageFile packageFile = new PackageFile();
                    packageFile.FullName = fileInfo.FullName;

                    if (Properties.Settings.Default.PackageFile == Path.GetFileNameWithoutExtension(fileInfo.Name))
                    {
                        selectedPackageFile = packageFile;
                    }

                    packageComboBox.Items.Add(packageFile);
                }

                // Setting null clears the selection when the saved package is not in the
                // directory.
                packageComboBox.SelectedItem = selectedPackageFile;

                // A single package is selected automatically.
                if (packageComboBox.Items.Count == 1)
                {
                    packageComboBox.SelectedIndex = 0;
                }
            }
        }

        // Enable or disable toolstrip items based on selections
        private void EnableMenuItems()
        {
            // Each flag is derived from field state: installing means _installTime is not
            // MinValue, loading and verifying mean the worker is non-null, and starting comes from
            // the booter's own Starting flag.
            bool portSelected = portToolStripComboBox.SelectedItem != null;
            bool connected = _serialPort != null && _serialPort.IsOpen;
            bool installing = _installTime != DateTime.MinValue;
            bool loading = _loader != null;
            bool verifying = _verifier != null;
            bool starting = _booter != null && _booter.Starting;
            bool packageSelected = packageComboBox.SelectedItem != null;

            connectToolStripButton.Checked = connected;
            connectToolStripButton.Enabled = portSelected;

            disconnectToolStripButton.Checked = !connected;
            disconnectToolStripButton.Enabled = true;

            portToolStripComboBox.Enabled =
                !connected;

            packageComboBox.Enabled =
                !installing
                && !loading;

            installToolStripButton.Checked =
                installing;

            // Because && binds tighter than ||, this reads: enabled while installing (its click is
            // then ignored because it is Checked), or when connected with a package selected and
            // no load, verify or start running. For example, connected with a loader running and
            // no install gives false.
            installToolStripButton.Enabled =
                installing
                || connected
                && packageSelected
                && !loading
                && !verifying
                && !starting;

            loadToolStripButton.Checked =
                loading;

            // Enabled while its own load runs, or when connected, manual load is allowed, a
            // package is selected, and no verify or start runs.
            loadToolStripButton.Enabled =
                loading
                || connected
                && Properties.Settings.Default.ManualLoad
                && packageSelected
                && !verifying
                && !starting;

            verifyToolStripButton.Checked =
                verifying;

            // Enabled while its own verify runs, or when connected, manual verify is allowed, and
            // no load or start runs; no package is needed.
            verifyToolStripButton.Enabled =
                verifying
                || connected
                && Properties.Settings.Default.ManualVerify
                && !loading
                && !starting;

            startToolStripButton.Checked =
                starting;

            // Enabled while starting, or when connected, manual start is allowed, and no load or
            // verify runs.
            startToolStripButton.Enabled =
                starting
                || connected
                && Properties.Settings.Default.ManualStart
                && !loading
                && !verifying;

            cancelToolStripButton.Checked =
                false;

            // Cancel can stop an install, load or verify, but not a start on its own.
            cancelToolStripButton.Enabled =
                installing
                || loading
                || verifying;
        }

        #endregion

        #region Open and Close Session

        // Open port and start booter
        private void OpenSession()
        {
            // If the user cancels the retry prompt, the session stays closed and the status is
            // left unchanged.
            if (OpenSerialPort())
            {
                SetState(StateEnum.Idle, CommonResource.Connected);
                AppendDetails(string.Format(CommonResource.ConnectedTo, Properties.Settings.Default.Port));
                EnableMenuItems();
                StartBooter();
            }
        }

        // Abort load or verify, close port, start port
        private void CloseSession()
        {
            // Does nothing without a port. The order matters: workers are asked to abort and the
            // booter is stopped before the port they use is closed.
            if (_serialPort != null)
            {
                AbortLoadOrVerify();
                StopBooter();
                CloseSerialPort();
                SetState(StateEnum.Idle, CommonResource.Disconnected);
                AppendDetails(CommonResource.Disconnected);
                EnableMenuItems();
            }
        }

        #endregion

        #region Serial Port

        // Open serial port
        private bool OpenSerialPort()
        {
            // Loops until the port opens or the user chooses Cancel. Each failure closes the
            // partly opened port, and each retry builds a fresh SerialPort.
            for (; ; )
            {
                try
                {
                    _serialPort = new SerialPort();
                    _serialPort.PortName = Properties.Settings.Default.Port;
                    // Opens at 9600 baud with 8 data bits and 1 stop bit; parity stays at the
                    // SerialPort default.
                    _serialPort.BaudRate = 9600;
                    _serialPort.DataBits = 8;
                    _serialPort.StopBits = StopBits.One;
                    _serialPort.Open();
                    // This call is inside the try block, so a failure here also closes the port
                    // and offers Retry.
                    MonoDataReceived.Start(_serialPort);

                    return true;
                }
                catch
                {
                    CloseSerialPort();

                    if (MessageBox.Show(
                        string.Format(CommonResource.PortNotAvailable, Properties.Settings.Default.Port),
                        Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
            }
        }

        // Close serial port
        private void CloseSerialPort()
        {
            if (_serialPort != null)
            {
                _serialPort.Close();
                _serialPort = null;
            }
        }

        #endregion

        #region Actions

        // Start load, verify or start action
        private void StartAction(ActionTypeEnum actionType)
        {
            // The action and its time are recorded first, so the status text set below shows the
            // elapsed time counted from now, starting at 00:00.
            _actionType = actionType;
            _actionTime = DateTime.Now;

            switch (actionType)
            {
                case ActionTypeEnum.Load:
                    PackageFile packageFile = (PackageFile)packageComboBox.SelectedItem;

                    if (packageFile == null)
                    {
                        return;
                    }

                    string packageName = Path.GetFileNameWithoutExtension(packageFile.FullName);

                    AppendDetails(string.Format(CommonResource.LoadingPackage, packageName));
                    // The status format strings take {0} for the elapsed time, which the timer
                    // refreshes.
                    SetState(StateEnum.Working, CommonResource.LoadingTime);
                    break;
                case ActionTypeEnum.Verify:
                    AppendDetails(CommonResource.Verifying);
                    SetState(StateEnum.Working, CommonResource.VerifyingTime);
                    break;
                case ActionTypeEnum.Start:
                    AppendDetails(CommonResource.Starting);
                    SetState(StateEnum.Working, CommonResource.StartingTime);
                    break;
            }

            EnableMenuItems();
            // The timer runs until CompleteThreadSafe stops it.
            updateTimer.Enabled = true;
        }

        // Start next action after load complete
        private bool DoNextInstallAction()
        {
            // Continues from whichever action last completed.
            return DoNextInstallAction(_actionType);
        }

        // Start next action based on a previous action
        private bool DoNextInstallAction(ActionTypeEnum actionType)
        {
            // The first switch maps the previous action to the next one: None to Load, Load to
            // Verify, Verify to Start, and Start to Done. Done itself or any other value returns
            // false immediately.
            switch (actionType)
            {
                case ActionTypeEnum.None:
                    actionType = ActionTypeEnum.Load;
                    break;
                case ActionTypeEnum.Load:
                    actionType = ActionTypeEnum.Verify;
                    break;
                case ActionTypeEnum.Verify:
                    actionType = ActionTypeEnum.Start;
                    break;
                case ActionTypeEnum.Start:
                    actionType = ActionTypeEnum.Done;
                    break;
                default:
                    return false;
            }

            // The second switch starts the chosen action. Done falls to the default and returns
            // false, which tells Succeeded that the install is finished.
            switch (actionType)
            {
                case ActionTypeEnum.Load:
                    StartLoader();
                    break;
                case ActionTypeEnum.Verify:
                    // The list is cleared only for a full verify. During an install with
                    // VerifyEnable off, the load rows stay visible while the short verify runs.
                    if (_installTime == DateTime.MinValue
                        || Properties.Settings.Default.VerifyEnable)
                    {
                        InitializeVerifyListView();
                    }
                    StartVerifier();
                    break;
                case ActionTypeEnum.Start:
                    Start();
                    break;
                default:
                    return false;
            }

            return true;
        }

        // Start booter
        private void StartBooter()
        {
            // Only one booter exists at a time; if one is already running, nothing happens.
            if (_booter == null)
            {
                _booter = new Booter(_serialPort);
                // Handlers are attached before StartBoot so that events raised once booting begins
                // are received. Its completion shares CompleteEvent with the loader and verifier.
                _booter.Text += new Booter.TextDelegate(TextEvent);
                _booter.Reset += new Booter.ResetDelegate(ResetEvent);
                _booter.Complete += new Booter.CompleteDelegate(CompleteEvent);
                _booter.StartBoot();
            }
        }

        // Stop booter
        private void StopBooter()
        {
            if (_booter != null)
            {
                // The booter is aborted and disposed, then nulled so that StartBooter can create a
                // new one later.
                _booter.AbortBoot();
                _booter.Dispose();
                _booter = null;
            }
        }

        // Start loader
        private void StartLoader()
        {
            // Without a selected package nothing starts, and no state changes.
            PackageFile packageFile = (PackageFile)packageComboBox.SelectedItem;

            if (packageFile == null)
            {
                return;
            }

            // The path is recorded before the checks, so the verifier and CSV refer to this
            // package.
            _packagePath = packageFile.FullName;

            // A missing file ends any install through Failed, logs the failure and shows the
            // failed state. StartAction is not called, so _actionType keeps its previous value.
            if (!File.Exists(_packagePath))
            {
                Failed();
                AppendDetails(CommonResource.LoadFailed);
                SetState(StateEnum.Failed, CommonResource.LoadFailed);
                return;
            }

            try
            {
                // A false result from CheckZip is turned into a ZipException so that both cases
                // share one failure path.
                if (!Ionic.Zip.ZipFile.CheckZip(_packagePath))
                {
                    throw new Ionic.Zip.ZipException();
                }
            }
            catch (Ionic.Zip.ZipException)
            {
                Failed();
                AppendDetails(CommonResource.LoadFailed);
                SetState(StateEnum.Failed, CommonResource.LoadFailed);
                return;
            }

            // The package is opened to read its LuaFramework, which becomes the loader's target
            // format.
            Package package = new Package(_packagePath);

            // The booter must release the port before the loader uses the same SerialPort.
            StopBooter();

            _loader = new Loader(_serialPort);
            _loader.MaximumBaud = Properties.Settings.Default.LoadBaud;
            _loader.TargetFormat = package.LuaFramework;
            _loader.TargetRestart = Loader.TargetRestartEnum.None;
            // The boot password is stored encrypted in the settings and decrypted with the
            // CRYPTKEY key container each time a loader or verifier is created.
            _loader.BootPassword = Password.Decrypt(Properties.Settings.Default.BootPassword, CRYPTKEY);
            _loader.Progress += new Loader.ProgressDelegate(ProgressEvent);
            _loader.Status += new Loader.StatusDelegate(TextEvent);
            _loader.Text += new Loader.TextDelegate(TextEvent);
            _loader.LoadState += new Loader.LoadStateDelegate(LoadStateEvent);
            _loader.Complete += new Loader.CompleteDelegate(CompleteEvent);
            _loader.TerminalID += new Loader.TerminalIDDelegate(TerminalIDEvent);
            _loader.StartPackageDownload(_packagePath, null);

            // The progress bar is reset to an empty continuous bar and shown. ProgressEvent
            // updates it, and StopLoadOrVerify hides it again.
            toolStripProgressBar.Style = ProgressBarStyle.Continuous;
            toolStripProgressBar.Value = 0;
            toolStripProgressBar.Visible = true;

            // The action is recorded after the loader has begun; this sets the status and starts
            // the timer.
            StartAction(ActionTypeEnum.Load);
        }

        // Start verifier
        private void StartVerifier()
        {
            // As for loading, the booter releases the port before the verifier uses it.
            StopBooter();

            _verifier = new Verifier(_serialPort);
            _verifier.PackagePath = _packagePath;
            _verifier.BootPassword = Password.Decrypt(Properties.Settings.Default.BootPassword, CRYPTKEY);
            // The terminal ID comes from the last load. It is empty if no loader has reported one
            // since the install started.
            _verifier.TerminalID = _terminalID;

            // All configured checks apply to a manual verify (no install running) or when
            // VerifyEnable is set. Otherwise, only a 30-second time limit is configured.
            if (_installTime == DateTime.MinValue
                || Properties.Settings.Default.VerifyEnable)
            {
                _verifier.VerifyLimitSeconds = Properties.Settings.Default.VerifyLimitSeconds;
                _verifier.VerifySatelliteRegistration = Properties.Settings.Default.VerifyRegistration;

                // A signal-level threshold is passed only when its check box is on; otherwise the
                // verifier keeps its own value.
                if (Properties.Settings.Default.VerifySignal)
                {
                    _verifier.VerifySatelliteSignalLevel = (double)Properties.Settings.Default.VerifySignalLevel;
                }

                _verifier.VerifyGpsFix = Properties.Settings.Default.VerifyFix;

                // A satellite count is passed only when VerifySatellite is on.
                if (Properties.Settings.Default.VerifySatellite)
                {
                    _verifier.VerifyGpsCount = Properties.Settings.Default.VerifySatelliteCount;
                }

                _verifier.VerifyGprs1Registration = Properties.Settings.Default.VerifyGprs1Registration;
                _verifier.VerifyGprs1Signal = Properties.Settings.Default.VerifyGprs1Signal;
                _verifier.VerifyGprs1SignalLevel = Properties.Settings.Default.VerifyGprs1SignalLevel;
                _verifier.VerifyGprs1Apn = Properties.Settings.Default.VerifyGprs1Apn;

                _verifier.VerifyGprs2Registration = Properties.Settings.Default.VerifyGprs2Registration;
                _verifier.VerifyGprs2Signal = Properties.Settings.Default.VerifyGprs2Signal;
                _verifier.VerifyGprs2SignalLevel = Properties.Settings.Default.VerifyGprs2SignalLevel;
                _verifier.VerifyGprs2Apn = Properties.Settings.Default.VerifyGprs2Apn;
            }
            else
            {
                // During an install with VerifyEnable off, only this 30-second limit is set.
                _verifier.VerifyLimitSeconds = 30;
            }

            _verifier.Text += new Verifier.TextDelegate(TextEvent);
            _verifier.MobileID += new Verifier.MobileIDDelegate(MobileIDEvent);
            _verifier.VerifyState += new Verifier.VerifyStateDelegate(VerifyStateEvent);
            _verifier.Complete += new Verifier.CompleteDelegate(CompleteEvent);
            _verifier.ModemVersions += new Verifier.ModemVersionsDelegate(ModemVersionsEvent);
            _verifier.StartVerify();

            StartAction(ActionTypeEnum.Verify);
        }

        void ModemVersionsEvent(int firmwareMajor, int firmwareMinor, int hardwareMajor, int hardwareMinor, int protocol)
        {
        }

        // Verifier verify state event
        private void VerifyStateEvent(Verifier.VerifyTypeEnum verifyType, Verifier.VerifyStateEnum verifyState)
        {
            // Verifier callbacks may run off the UI thread, so the work is forwarded to the
            // marshalling version.
            VerifyStateThreadSafe(verifyType, verifyState);
        }

        // Verifier verify state event (thread-safe)
        private void VerifyStateThreadSafe(Verifier.VerifyTypeEnum verifyType, Verifier.VerifyStateEnum verifyState)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new VerifyStateDelegate(VerifyStateThreadSafe), new object[] { verifyType, verifyState });
                }
                else
                {
                    // A Pending state adds a row for the check. Any other state updates the first
                    // row whose Tag matches the check type.
                    if (verifyState == Verifier.VerifyStateEnum.Pending)
                    {
                        switch (verifyType)
                        {
                            case Verifier.VerifyTypeEnum.IDPRegistration:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.IDPRegistration, CommonResource.IDPRegistration);
                                break;
                            case Verifier.VerifyTypeEnum.IDPSignalStrength:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.IDPSignalStrength, CommonResource.IDPSignalStrength);
                                break;
                            case Verifier.VerifyTypeEnum.GPSFix:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPSFix, CommonResource.GPSFix);
                                break;
                            case Verifier.VerifyTypeEnum.GPSSatellites:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPSSatellites, CommonResource.GPSSatellites);
                                break;
                            case Verifier.VerifyTypeEnum.GPRS1Registration:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPRS1Registration, CommonResource.GPRS1Registration);
                                break;
                            case Verifier.VerifyTypeEnum.GPRS1SignalStrength:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPRS1SignalStrength, CommonResource.GPRS1SignalStrength);
                                break;
                            case Verifier.VerifyTypeEnum.GPRS2Registration:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPRS2Registration, CommonResource.GPRS2Registration);
                                break;
                            case Verifier.VerifyTypeEnum.GPRS2SignalStrength:
                                InitializeVerifyListViewItem(Verifier.VerifyTypeEnum.GPRS2SignalStrength, CommonResource.GPRS2SignalStrength);
                                break;
                        }
                    }
                    else
                    {
                        foreach (ListViewItem listViewItem in loadListView.Items)
                        {
                            if ((Verifier.VerifyTypeEnum)listViewItem.Tag == verifyType)
                            {
                                switch (verifyState)
                                {
                                    case Verifier.VerifyStateEnum.Verifying:
                                        listViewItem.SubItems[1].Text = CommonResource.Verifying;
                                        listViewItem.ImageIndex = 4;
                                        break;
                                    case Verifier.VerifyStateEnum.Completed:
                                        listViewItem.SubItems[1].Text = CommonResource.Verified;
                                        listViewItem.ImageIndex = 1;
                                        break;
                                    case Verifier.VerifyStateEnum.Failed:
                                        listViewItem.SubItems[1].Text = CommonResource.Failed;
                                        listViewItem.ImageIndex = 3;
                                        break;
                                }

                                break;
                            }
                        }
                    }

                    // Builds a log line from a format string with {0} for the check name. Pending
                    // produces no line because verifyText stays null.
                    string verifyText = null;

                    switch (verifyState)
                    {
                        case Verifier.VerifyStateEnum.Verifying:
                            verifyText = CommonResource.VerifyStartingX;
                            break;
                        case Verifier.VerifyStateEnum.Completed:
                            verifyText = CommonResource.VerifyCompletedX;
                            break;
                        case Verifier.VerifyStateEnum.Failed:
                            verifyText = CommonResource.VerifyFailedX;
                            break;
                    }

                    string verifyTypeText = null;

                    switch (verifyType)
                    {
                        case Verifier.VerifyTypeEnum.IDPRegistration:
                            verifyTypeText = CommonResource.IDPRegistration;
                            break;
                        case Verifier.VerifyTypeEnum.IDPSignalStrength:
                            verifyTypeText = CommonResource.IDPSignalStrength;
                            break;
                        case Verifier.VerifyTypeEnum.GPSFix:
                            verifyTypeText = CommonResource.GPSFix;
                            break;
                        case Verifier.VerifyTypeEnum.GPSSatellites:
                            verifyTypeText = CommonResource.GPSSatellites;
                            break;
                        case Verifier.VerifyTypeEnum.GPRS1Registration:
                            verifyTypeText = CommonResource.GPRS1Registration;
                            break;
                        case Verifier.VerifyTypeEnum.GPRS1SignalStrength:
                            verifyTypeText = CommonResource.GPRS1SignalStrength;
                            break;
                        case Verifier.VerifyTypeEnum.GPRS2Registration:
                            verifyTypeText = CommonResource.GPRS2Registration;
                            break;
                        case Verifier.VerifyTypeEnum.GPRS2SignalStrength:
                            verifyTypeText = CommonResource.GPRS2SignalStrength;
                            break;
                    }

                    if (verifyText != null && verifyTypeText != null)
                    {
                        AppendDetails(string.Format(verifyText, verifyTypeText));
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Start application
        private void Start()
        {
            // Start needs a running booter; without one, nothing happens. CompleteThreadSafe
            // restarts the booter before Succeeded chains, so an install's Start step finds one.
            if (_booter != null)
            {
                // Set before _booter.Start so that a completion raised during that call is
                // reported as a start action.
                _actionType = ActionTypeEnum.Start;
                _booter.Start();
                StartAction(ActionTypeEnum.Start);
            }
        }

        // Abort load or verify
        private void AbortLoadOrVerify()
        {
            // Only requests an abort; disposing the workers is left to StopLoadOrVerify when they
            // complete.
            if (_loader != null)
            {
                _loader.AbortTransfer();
            }

            if (_verifier != null)
            {
                _verifier.AbortVerify();
            }
        }

        // Stop load or verify
        private void StopLoadOrVerify()
        {
            // Nulling each worker is what makes EnableMenuItems treat the load or verify as
            // finished.
            if (_loader != null)
            {
                toolStripProgressBar.Visible = false;
                _loader.Dispose();
                _loader = null;
            }

            if (_verifier != null)
            {
                _verifier.Dispose();
                _verifier = null;
            }
        }

        // Set state
        private void SetState(StateEnum state, string statusText)
        {
            // The text is always replaced. The icon changes only when the state changes, so
            // repeated Working calls do not reset the animation.
            _statusText = statusText;

            if (_state != state)
            {
                _state = state;
                // The enum value is the image index; Working (4) shows the first progress frame.
                statusIconPictureBox.Image = largeImageList.Images[(int)state];
            }

            // Fills {0} with the elapsed time. For example, 65 seconds into an action gives
            // "01:05"; a format without {0} shows as is.
            statusTextLabel.Text = string.Format(_statusText, ElapsedTime(_actionTime));
        }

        // Animate the progress icon
        private void AnimateProgressIcon()
        {
            // Frame 4 is the first animated image. With 16 images, frames 4 to 15 loop, giving 12
            // frames, or 3 seconds per loop at 250 ms.
            const int firstIconIndex = 4;

            if (_progressIconIndex < firstIconIndex
                || _progressIconIndex >= largeImageList.Images.Count)
            {
                _progressIconIndex = firstIconIndex;
            }

            // The frame is drawn only while working, but the elapsed-time text is refreshed on
            // every tick.
            if (_state == StateEnum.Working)
            {
                statusIconPictureBox.Image = largeImageList.Images[_progressIconIndex];
            }

            statusTextLabel.Text = string.Format(_statusText, ElapsedTime(_actionTime));

            _progressIconIndex++;
        }

        // Animate the progress icons of the specified list view
        private void AnimateProgressIcons(ListView listView)
        {
            // Batches all row changes into one repaint.
            listView.BeginUpdate();

            foreach (ListViewItem listViewItem in listView.Items)
            {
                // Only rows in an animated state (index 4 or higher) advance; pending, done and
                // failed icons stay still.
                if (listViewItem.ImageIndex >= 4)
                {
                    // The last frame wraps to 4, so an animated row reaches frame 15 and then
                    // shows frame 4.
                    if (listViewItem.ImageIndex >= smallImageList.Images.Count - 1)
                    {
                        listViewItem.ImageIndex = 4;
                    }
                    else
                    {
                        listViewItem.ImageIndex++;
                    }
                }
            }

            listView.EndUpdate();
        }

        // Determine the elapsed time since the specified start time
        private string ElapsedTime(DateTime startTime)
        {
            // Returns an empty string for DateTime.MinValue. Otherwise it returns whole seconds as
            // minutes:seconds, for example 125 s gives "02:05". Minutes are not wrapped, so 3725 s
            // gives "62:05".
            if (startTime != DateTime.MinValue)
            {
                int elapsedSeconds = (int)DateTime.Now.Subtract(startTime).TotalSeconds;

                return string.Format("{0:d2}:{1:d2}", elapsedSeconds / 60, elapsedSeconds % 60);
            }

            return string.Empty;
        }

        #endregion

        #region Events

        // Load state event
        private void LoadStateEvent(Loader.LoadTypeEnum loadType, Loader.LoadStateEnum loadState, string version)
        {
            // Loader callbacks may run off the UI thread, so the work is forwarded to the
            // marshalling version.
            LoadStateEventThreadSafe(loadType, loadState, version);
        }

        // Load state event (thread-safe)
        private void LoadStateEventThreadSafe(Loader.LoadTypeEnum loadType, Loader.LoadStateEnum loadState, string version)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new LoadStateDelegate(LoadStateEventThreadSafe), new object[] { loadType, loadState, version });
                }
                else
                {
                    // Start
                    if (loadState == Loader.LoadStateEnum.None)
                    {
                        // A None state announces a component. It adds a Pending row named by its
                        // resource text, and unknown types add nothing.
                        switch (loadType)
                        {
                            case Loader.LoadTypeEnum.DSPBoot:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.DSPBoot, CommonResource.DSP_BOOT);
                                break;
                            case Loader.LoadTypeEnum.DSPApplication:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.DSPApplication, CommonResource.DSP_APPL);
                                break;
                            case Loader.LoadTypeEnum.DSPConfiguration:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.DSPConfiguration, CommonResource.DSP_CONF);
                                break;
                            case Loader.LoadTypeEnum.AVRBoot:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.AVRBoot, CommonResource.AVR_BOOT);
                                break;
                            case Loader.LoadTypeEnum.AVRApplication:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.AVRApplication, CommonResource.AVR_APPL);
                                break;
                            case Loader.LoadTypeEnum.AVREMS:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.AVREMS, CommonResource.AVR_EMS);
                                break;
                            case Loader.LoadTypeEnum.ARMBoot:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.ARMBoot, CommonResource.ARM_BOOT);
                                break;
                            case Loader.LoadTypeEnum.ARMBase:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.ARMBase, CommonResource.ARM_BASE);
                                break;
                            case Loader.LoadTypeEnum.ARMAux:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.ARMAux, CommonResource.ARM_AUX);
                                break;
                            case Loader.LoadTypeEnum.FileSystem:
                                InitializeLoadListViewItem(Loader.LoadTypeEnum.FileSystem, CommonResource.FILE_SYS);
                                break;
                        }
                    }
                    // Update
                    else
                    {
                        foreach (ListViewItem listViewItem in loadListView.Items)
                        {
                            // Updates only the first row whose Tag matches this load type.
                            if ((Loader.LoadTypeEnum)listViewItem.Tag == loadType)
                            {
                                switch (loadState)
                                {
                                    case Loader.LoadStateEnum.Loading:
                                        listViewItem.SubItems[1].Text = CommonResource.Loading;
                                        listViewItem.ImageIndex = 4;
                                        break;
                                    case Loader.LoadStateEnum.Present:
                                        listViewItem.SubItems[1].Text = CommonResource.AlreadyPresent;
                                        listViewItem.ImageIndex = 1;
                                        break;
                                    case Loader.LoadStateEnum.Loaded:
                                        listViewItem.SubItems[1].Text = CommonResource.Loaded;
                                        listViewItem.ImageIndex = 1;
                                        break;
                                    case Loader.LoadStateEnum.Failed:
                                        listViewItem.SubItems[1].Text = CommonResource.Failed;
                                        listViewItem.ImageIndex = 3;
                                        break;
                                }

                                break;
                            }
                        }
                    }

                    string loadText = null;

                    // Only the Loading state writes a bold heading to the log, with the version
                    // appended when one is given.
                    if (loadState == Loader.LoadStateEnum.Loading)
                    {
                        switch (loadType)
                        {
                            case Loader.LoadTypeEnum.DSPBoot:
                                loadText = CommonResource.DSP_BOOT;
                                break;
                            case Loader.LoadTypeEnum.DSPApplication:
                                loadText = CommonResource.DSP_APPL;
                                break;
                            case Loader.LoadTypeEnum.DSPConfiguration:
                                loadText = CommonResource.DSP_CONF;
                                break;
                            case Loader.LoadTypeEnum.AVRBoot:
                                loadText = CommonResource.AVR_BOOT;
                                break;
                            case Loader.LoadTypeEnum.AVRApplication:
                                loadText = CommonResource.AVR_APPL;
                                break;
                            case Loader.LoadTypeEnum.AVREMS:
                                loadText = CommonResource.AVR_EMS;
                                break;
                            case Loader.LoadTypeEnum.ARMBoot:
                                loadText = CommonResource.ARM_BOOT;
                                break;
                            case Loader.LoadTypeEnum.ARMBase:
                                loadText = CommonResource.ARM_BASE;
                                break;
                            case Loader.LoadTypeEnum.ARMAux:
                                loadText = CommonResource.ARM_AUX;
                                break;
                            case Loader.LoadTypeEnum.FileSystem:
                                loadText = CommonResource.FILE_SYS;
                                break;
                        }
                    }

                    if (loadText != null)
                    {
                        if (version != null)
                        {
                            loadText = loadText + " " + version;
                        }

                        // The heading is wrapped in "\r" on both sides; AppendText turns these
                        // into line breaks so the heading stands on its own line.
                        string title = string.Format(CommonResource.LoadingType, loadText) + "\r";
                        AppendTextBold(logTextBox, "\r" + title);
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Text event
        private void TextEvent(string text)
        {
            // Loader, verifier and booter text all reach the log through here in regular black
            // type.
            AppendTextThreadSafe(logTextBox, text, false);
        }

        // Append text event (thread-safe)
        private void AppendTextThreadSafe(RichTextBox richTextBox, string text, bool bold)
        {
            try
            {
                // Empty text is dropped before any marshalling.
                if (text.Length > 0)
                {
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new AppendTextDelegate(AppendTextThreadSafe), new object[] { richTextBox, text, bold });
                    }
                    else
                    {
                        if (bold)
                        {
                            AppendTextBold(richTextBox, text);
                        }
                        else
                        {
                            AppendText(richTextBox, text, Color.Black);
                        }
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Append details to log
        private void AppendDetails(string text)
        {
            // Details are bold, with a line break before and after.
            AppendTextBold(logTextBox, "\r" + text + "\r");
        }

        // Append text with default font and color
        private void AppendText(RichTextBox richTextBox, string text)
        {
            // EM_HIDESELECTION with 0 keeps the selection visible even when the log box does not
            // have focus.
            HideSelection(richTextBox, false);
            // "\r\n" is replaced before single "\r" so that each pair becomes one line break, not
            // two.
            richTextBox.AppendText(text.Replace("\r\n", "\n").Replace('\r', '\n')); // Append the text (Mono's RichTextBox breaks lines at \n only)
        }

        // Append text with bold font and default color
        private void AppendTextBold(RichTextBox richTextBox, string text)
        {
            // Moves the caret to the end, because MaxLength is clamped to the text length. The
            // bold font set on the empty selection then applies to the appended text.
            richTextBox.Select(richTextBox.MaxLength, 0);
            richTextBox.SelectionFont = _boldFont;

            AppendText(richTextBox, text);

            // Restoring the regular font keeps later plain appends from turning bold.
            richTextBox.SelectionFont = _regularFont;
        }

        // Append text with default font and indicated color
        private void AppendText(RichTextBox richTextBox, string text, Color color)
        {
            // Same end-of-text placement as AppendTextBold, with the color set before the text is
            // appended.
            richTextBox.Select(richTextBox.MaxLength, 0);
            richTextBox.SelectionColor = color;

            AppendText(richTextBox, text);

            // Black is restored afterwards so later appends start from the default color.
            richTextBox.SelectionColor = Color.Black;
        }

        // Hides the selection in the edit control.
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        /// <summary>
        /// Rich edit message that shows or hides the selection, sent through the user32 SendMessage
        /// import above.
        /// </summary>
        const int EM_HIDESELECTION = 0x043F;
        /// <summary>
        /// wParam 1 hides the selection and 0 shows it; lParam is unused.
        /// </summary>
        public void HideSelection(RichTextBox richTextBox, bool hide)
        {
            SendMessage(richTextBox.Handle, EM_HIDESELECTION, hide ? 1 : 0, 0);
        }

        // MobileID event
        private void MobileIDEvent(string id)
        {
            // The ID is stored before marshalling. The UI-thread method reads the field, so the
            // log and the CSV use the latest reported ID.
            _mobileID = id;

            MobileIDThreadSafe();
        }

        // MobileID event (thread-safe)
        private void MobileIDThreadSafe()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MobileIDDelegate(MobileIDThreadSafe));
            }
            else
            {
                AppendDetails(string.Format(CommonResource.MobileIDis, _mobileID));
            }
        }

        // Terminal ID event
        private void TerminalIDEvent(string terminalID)
        {
            // The ID is only stored; StartVerifier passes it on to the next verifier.
            _terminalID = terminalID;
        }

        // Complete event
        private void CompleteEvent(Loader.CompleteResultEnum completeResult)
        {
            // Completions from the booter, loader and verifier all arrive here, possibly off the
            // UI thread.
            CompleteThreadSafe(completeResult);
        }

        // Complete event (thread-safe)
        private void CompleteThreadSafe(Loader.CompleteResultEnum completeResult)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new CompleteDelegate(CompleteThreadSafe), new object[] { completeResult });
                }
                else
                {
                    // The order matters: the worker is disposed, the timer stopped, and the booter
                    // restarted before the result is handled. A chained install's Start step
                    // therefore finds a booter, and the port is never left without one.
                    StopLoadOrVerify();
                    updateTimer.Enabled = false;
                    StartBooter();

                    string actionResult = null;

                    switch (completeResult)
                    {
                        // Success
                        case Loader.CompleteResultEnum.Success:
                            // On success, Succeeded may chain to the next install step.
                            Succeeded();
                            break;

                        // Cancel
                        case Loader.CompleteResultEnum.Cancelled:
                            // Failed clears _installTime, so no further step is chained. A cancel
                            // gets only the cancel message, with no cause line.
                            Failed();

                            switch (_actionType)
                            {
                                case ActionTypeEnum.Load:
                                    actionResult = CommonResource.LoadCancelled;
                                    break;
                                case ActionTypeEnum.Verify:
                                    actionResult = CommonResource.VerifyCancelled;
                                    break;
                                case ActionTypeEnum.Start:
                                    actionResult = CommonResource.StartCancelled;
                                    break;
                            }

                            break;

                        // Timeout
                        case Loader.CompleteResultEnum.Timeout:
                            // For a timeout, protocol error or wrong state, the cause is logged
                            // first and then the failed message for the current action.
                            Failed();
                            AppendDetails(CommonResource.Timeout);

                            switch (_actionType)
                            {
                                case ActionTypeEnum.Load:
                                    actionResult = CommonResource.LoadFailed;
                                    break;
                                case ActionTypeEnum.Verify:
                                    actionResult = CommonResource.VerifyFailed;
                                    break;
                                case ActionTypeEnum.Start:
                                    actionResult = CommonResource.StartFailed;
                                    break;
                            }

                            break;

                        // ProtocolError
                        case Loader.CompleteResultEnum.ProtocolError:
                            Failed();
                            AppendDetails(CommonResource.ProtocolError);

                            switch (_actionType)
                            {
                                case ActionTypeEnum.Load:
                                    actionResult = CommonResource.LoadFailed;
                                    break;
                                case ActionTypeEnum.Verify:
                                    actionResult = CommonResource.VerifyFailed;
                                    break;
                                case ActionTypeEnum.Start:
                                    actionResult = CommonResource.StartFailed;
                                    break;
                            }

                            break;

                        // Bad state
                        case Loader.CompleteResultEnum.WrongState:
                            Failed();
                            AppendDetails(CommonResource.WrongState);

                            switch (_actionType)
                            {
                                case ActionTypeEnum.Load:
                                    actionResult = CommonResource.LoadFailed;
                                    break;
                                case ActionTypeEnum.Verify:
                                    actionResult = CommonResource.VerifyFailed;
                                    break;
                                case ActionTypeEnum.Start:
                                    actionResult = CommonResource.StartFailed;
                                    break;
                            }

                            break;
                    }

                    // A result appears only when _actionType is Load, Verify or Start. For None or
                    // Done nothing is logged and the status is unchanged.
                    if (actionResult != null)
                    {
                        AppendDetails(actionResult);
                        SetState(StateEnum.Failed, actionResult);
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Succeeded
        private void Succeeded()
        {
            // Stays empty for action types other than Load, Verify and Start.
            string actionResult = string.Empty;

            switch (_actionType)
            {
                case ActionTypeEnum.Load:
                    actionResult = CommonResource.LoadCompleted;
                    break;
                case ActionTypeEnum.Verify:
                    actionResult = CommonResource.VerifyCompleted;
                    break;
                case ActionTypeEnum.Start:
                    actionResult = CommonResource.StartCompleted;
                    break;
            }

            string elapsedTime = ElapsedTime(_actionTime);

            // The elapsed time is empty only when _actionTime is still DateTime.MinValue; then the
            // message without a time is used.
            if (string.IsNullOrEmpty(elapsedTime))
            {
                AppendDetails(actionResult);
            }
            else
            {
                switch (_actionType)
                {
                    case ActionTypeEnum.Load:
                        AppendDetails(string.Format(CommonResource.LoadCompletedIn, elapsedTime));
                        break;
                    case ActionTypeEnum.Verify:
                        AppendDetails(string.Format(CommonResource.VerifyCompletedIn, elapsedTime));
                        break;
                    case ActionTypeEnum.Start:
                        AppendDetails(string.Format(CommonResource.StartCompletedIn, elapsedTime));
                        break;
                }
            }

            // Outside an install, the single action is finished: a sound plays, the buttons
            // refresh and the success state is shown.
            if (_installTime == DateTime.MinValue)
            {
                SystemSounds.Asterisk.Play();
                EnableMenuItems();
                SetState(StateEnum.Success, actionResult);
            }
            else
            {
                // A false result means the step after Start has been reached, so the install is
                // complete.
                if (!DoNextInstallAction())
                {
                    SystemSounds.Asterisk.Play();

                    // The total time is taken before _installTime is reset. The reset happens
                    // before EnableMenuItems so the buttons reflect that no install is running.
                    string totalTime = ElapsedTime(_installTime);
                    _installTime = DateTime.MinValue;
                    EnableMenuItems();

                    if (string.IsNullOrEmpty(totalTime))
                    {
                        AppendDetails(CommonResource.InstallCompleted);
                    }
                    else
                    {
                        AppendDetails(string.Format(CommonResource.InstallCompletedIn, totalTime));
                    }

                    SetState(StateEnum.Success, CommonResource.InstallCompleted);
                    // The history line is written only when a full install completes, never after
                    // a single manual action.
                    WriteCSV();
                }
            }
        }

        // Failed
        private void Failed()
        {
            // Clearing _installTime stops any chaining; the buttons are then refreshed.
            SystemSounds.Hand.Play();
            _installTime = DateTime.MinValue;
            EnableMenuItems();
        }

        // Loader Progress event
        private void ProgressEvent(int percent)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new ProgressDelegate(ProgressEvent), new object[] { percent });
                }
                else if (percent < 0)
                {
                    // A negative percent switches to marquee style, which shows activity without a
                    // position.
                    toolStripProgressBar.Style = ProgressBarStyle.Marquee;
                    toolStripProgressBar.Value = 0;
                }
                else
                {
                    toolStripProgressBar.Style = ProgressBarStyle.Continuous;
                    // The percent must lie within the bar's Minimum and Maximum, or setting Value
                    // throws.
                    toolStripProgressBar.Value = percent;
                }
            }
            catch (ObjectDisposedException) { }
        }

        // Reset event
        private void ResetEvent()
        {
            ResetThreadSafe();
        }

        // Reset event (thread-safe)
        private void ResetThreadSafe()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new ResetThreadSafeDelegate(ResetThreadSafe));
                }
                else
                {
                    // Logs that the booter detected a terminal reset.
                    AppendDetails(CommonResource.ResetDetected);
                }
            }
            catch (ObjectDisposedException) { }
        }

        #endregion

        #region CSV

        // Return the CSV file path
        public static string GetCsvFilePath()
        {
            // Uses the parent of the per-version application data folder, so every version of the
            // program writes to the same file.
            string folderPath = Path.GetDirectoryName(Application.LocalUserAppDataPath);

            return Path.Combine(folderPath, CSVFILE);
        }

        // Return CSV file header line
        public static string GetCsvHeader()
        {
            // Seven columns. WriteCSV supplies six values and a trailing comma, which leaves Notes
            // empty.
            string[] column = new string[]
                {
                    CommonResource.LocalTime,
                    CommonResource.Computer,
                    CommonResource.User,
                    CommonResource.PackageFile,
                    CommonResource.PackageMD5,
                    CommonResource.MobileID,
                    CommonResource.Notes
                };

            return string.Join(",", column);
        }

        // Return bytes as a hex string
        private string GetHexString(byte[] bytes)
        {
            // Two lowercase hex digits per byte. For example, bytes 0x0A and 0xFF give "0aff", and
            // a 16-byte MD5 gives 32 characters.
            StringBuilder hexString = new StringBuilder();

            foreach (byte item in bytes)
            {
                hexString.Append(item.ToString("x2"));
            }

            return hexString.ToString();
        }

        // Write CSV line
        private void WriteCSV()
        {
            string userName = string.Empty;

            // If UserName throws, the name stays empty. If only UserDomainName throws, the bare
            // user name is kept.
            try
            {
                userName = Environment.UserName;
                userName = Environment.UserDomainName + "\\" + userName;
            }
            catch (Exception)
            {
            }

            string packageMD5 = string.Empty;

            try
            {
                // The package is hashed from a read-only stream; any error leaves the MD5 empty.
                using (FileStream stream = new FileStream(_packagePath, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = MD5.Create();
                    byte[] bytes = md5.ComputeHash(stream);
                    packageMD5 = GetHexString(bytes);
                }
            }
            catch (Exception)
            {
            }

            string packageName = Path.GetFileNameWithoutExtension(_packagePath);

            // Local time in yyyy-MM-dd HH:mm:ss followed by the values. The values are written as
            // they are, without quotes.
            string datum = string.Format(
                "{0:yyyy-MM-dd HH:mm:ss},{1},{2},{3},{4},{5},",
                DateTime.Now,
                SystemInformation.ComputerName,
                userName,
                packageName,
                packageMD5,
                _mobileID);

            try
            {
                // Append mode opens the file at its end, so Position 0 means the file is new or
                // empty and needs the header first. FileShare.Read lets other readers open the
                // file meanwhile.
                using (var fileStream = new FileStream(GetCsvFilePath(), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    var streamWriter = new StreamWriter(fileStream);

                    if (fileStream.Position == 0)
                    {
                        streamWriter.WriteLine(GetCsvHeader());
                    }

                    streamWriter.WriteLine(datum);

                    // Closing the writer flushes the line before the stream is released. Any
                    // failure in this block is ignored.
                    streamWriter.Close();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Component Designer

        /// <summary>
        /// Disposes the designer container, which holds the image lists, the timer and the context
        /// menu, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls. The key order of both image lists fixes the icon
        /// indexes used in code, the timer ticks every 250 ms, and the log group spans all five
        /// rows of the table's second column.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TerminalInstallerForm));
            this.smallImageList = new System.Windows.Forms.ImageList(this.components);
            this.sessionToolStrip = new System.Windows.Forms.ToolStrip();
            this.connectToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.disconnectToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.optionsToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.portToolStripComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.largeImageList = new System.Windows.Forms.ImageList(this.components);
            this.statusPanel = new System.Windows.Forms.Panel();
            this.statusIconPictureBox = new System.Windows.Forms.PictureBox();
            this.statusTextLabel = new System.Windows.Forms.Label();
            this.StatusIconLabel = new System.Windows.Forms.Label();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.contextSaveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextCopyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextClearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.detailsToolStrip = new System.Windows.Forms.ToolStrip();
            this.sessionLogToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.installHistoryToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.sessionGroupBox = new System.Windows.Forms.GroupBox();
            this.packageGroupBox = new System.Windows.Forms.GroupBox();
            this.packageComboBox = new System.Windows.Forms.ComboBox();
            this.actionGroupBox = new System.Windows.Forms.GroupBox();
            this.statusToolStrip = new System.Windows.Forms.ToolStrip();
            this.installToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.loadToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.verifyToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.startToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.cancelToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.statusGroupBox = new System.Windows.Forms.GroupBox();
            this.loadListView = new NoFlickerListView();
            this.ColumnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.ColumnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.logGroupBox = new System.Windows.Forms.GroupBox();
            this.logTextBox = new System.Windows.Forms.RichTextBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.sessionToolStrip.SuspendLayout();
            this.statusPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusIconPictureBox)).BeginInit();
            this.contextMenuStrip.SuspendLayout();
            this.tableLayoutPanel.SuspendLayout();
            this.detailsToolStrip.SuspendLayout();
            this.sessionGroupBox.SuspendLayout();
            this.packageGroupBox.SuspendLayout();
            this.actionGroupBox.SuspendLayout();
            this.statusToolStrip.SuspendLayout();
            this.statusGroupBox.SuspendLayout();
            this.logGroupBox.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // smallImageList
            // 
            this.smallImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("smallImageList.ImageStream")));
            this.smallImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.smallImageList.Images.SetKeyName(0, "SIdle.png");
            this.smallImageList.Images.SetKeyName(1, "SComplete.png");
            this.smallImageList.Images.SetKeyName(2, "SWarn.png");
            this.smallImageList.Images.SetKeyName(3, "SFail.png");
            this.smallImageList.Images.SetKeyName(4, "SProgress01.png");
            this.smallImageList.Images.SetKeyName(5, "SProgress02.png");
            this.smallImageList.Images.SetKeyName(6, "SProgress03.png");
            this.smallImageList.Images.SetKeyName(7, "SProgress04.png");
            this.smallImageList.Images.SetKeyName(8, "SProgress05.png");
            this.smallImageList.Images.SetKeyName(9, "SProgress06.png");
            this.smallImageList.Images.SetKeyName(10, "SProgress07.png");
            this.smallImageList.Images.SetKeyName(11, "SProgress08.png");
            this.smallImageList.Images.SetKeyName(12, "SProgress09.png");
            this.smallImageList.Images.SetKeyName(13, "SProgress10.png");
            this.smallImageList.Images.SetKeyName(14, "SProgress11.png");
            this.smallImageList.Images.SetKeyName(15, "SProgress12.png");
            // 
            // sessionToolStrip
            // 
            resources.ApplyResources(this.sessionToolStrip, "sessionToolStrip");
            this.sessionToolStrip.BackColor = System.Drawing.Color.Transparent;
            this.sessionToolStrip.CanOverflow = false;
            this.sessionToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.sessionToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectToolStripButton,
            this.disconnectToolStripButton,
            this.optionsToolStripButton,
            this.toolStripSeparator4,
            this.portToolStripComboBox,
            this.toolStripSeparator3});
            this.sessionToolStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.sessionToolStrip.Name = "sessionToolStrip";
            this.sessionToolStrip.ShowItemToolTips = false;
            // 
            // connectToolStripButton
            // 
            resources.ApplyResources(this.connectToolStripButton, "connectToolStripButton");
            this.connectToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Connect;
            this.connectToolStripButton.Name = "connectToolStripButton";
            this.connectToolStripButton.Click += new System.EventHandler(this.connectToolStripButton_Click);
            // 
            // disconnectToolStripButton
            // 
            resources.ApplyResources(this.disconnectToolStripButton, "disconnectToolStripButton");
            this.disconnectToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Disconnect;
            this.disconnectToolStripButton.Name = "disconnectToolStripButton";
            this.disconnectToolStripButton.Click += new System.EventHandler(this.disconnectToolStripButton_Click);
            // 
            // optionsToolStripButton
            // 
            resources.ApplyResources(this.optionsToolStripButton, "optionsToolStripButton");
            this.optionsToolStripButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.optionsToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Options;
            this.optionsToolStripButton.Name = "optionsToolStripButton";
            this.optionsToolStripButton.Click += new System.EventHandler(this.optionsToolStripButton_Click);
            // 
            // toolStripSeparator4
            // 
            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            // 
            // portToolStripComboBox
            // 
            resources.ApplyResources(this.portToolStripComboBox, "portToolStripComboBox");
            this.portToolStripComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.portToolStripComboBox.DropDownWidth = 60;
            this.portToolStripComboBox.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.portToolStripComboBox.Name = "portToolStripComboBox";
            this.portToolStripComboBox.SelectedIndexChanged += new System.EventHandler(this.portToolStripComboBox_SelectedIndexChanged);
            // 
            // toolStripSeparator3
            // 
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            this.toolStripSeparator3.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            // 
            // toolStripProgressBar
            // 
            resources.ApplyResources(this.toolStripProgressBar, "toolStripProgressBar");
            this.toolStripProgressBar.Margin = new System.Windows.Forms.Padding(12, 3, 1, 3);
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            // 
            // largeImageList
            // 
            this.largeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largeImageList.ImageStream")));
            this.largeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.largeImageList.Images.SetKeyName(0, "Idle.png");
            this.largeImageList.Images.SetKeyName(1, "Complete.png");
            this.largeImageList.Images.SetKeyName(2, "Warn.png");
            this.largeImageList.Images.SetKeyName(3, "Fail.png");
            this.largeImageList.Images.SetKeyName(4, "Progress01.png");
            this.largeImageList.Images.SetKeyName(5, "Progress02.png");
            this.largeImageList.Images.SetKeyName(6, "Progress03.png");
            this.largeImageList.Images.SetKeyName(7, "Progress04.png");
            this.largeImageList.Images.SetKeyName(8, "Progress05.png");
            this.largeImageList.Images.SetKeyName(9, "Progress06.png");
            this.largeImageList.Images.SetKeyName(10, "Progress07.png");
            this.largeImageList.Images.SetKeyName(11, "Progress08.png");
            this.largeImageList.Images.SetKeyName(12, "Progress09.png");
            this.largeImageList.Images.SetKeyName(13, "Progress10.png");
            this.largeImageList.Images.SetKeyName(14, "Progress11.png");
            this.largeImageList.Images.SetKeyName(15, "Progress12.png");
            // 
            // statusPanel
            // 
            resources.ApplyResources(this.statusPanel, "statusPanel");
            this.statusPanel.BackColor = System.Drawing.Color.White;
            this.statusPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.statusPanel.Controls.Add(this.statusIconPictureBox);
            this.statusPanel.Controls.Add(this.statusTextLabel);
            this.statusPanel.Controls.Add(this.StatusIconLabel);
            this.statusPanel.Name = "statusPanel";
            // 
            // statusIconPictureBox
            // 
            resources.ApplyResources(this.statusIconPictureBox, "statusIconPictureBox");
            this.statusIconPictureBox.Name = "statusIconPictureBox";
            this.statusIconPictureBox.TabStop = false;
            // 
            // statusTextLabel
            // 
            resources.ApplyResources(this.statusTextLabel, "statusTextLabel");
            this.statusTextLabel.Name = "statusTextLabel";
            // 
            // StatusIconLabel
            // 
            resources.ApplyResources(this.StatusIconLabel, "StatusIconLabel");
            this.StatusIconLabel.BackColor = System.Drawing.Color.Transparent;
            this.StatusIconLabel.Name = "StatusIconLabel";
            // 
            // contextMenuStrip
            // 
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.contextSaveAsToolStripMenuItem,
            this.contextCopyToolStripMenuItem,
            this.contextClearToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            // 
            // contextSaveAsToolStripMenuItem
            // 
            resources.ApplyResources(this.contextSaveAsToolStripMenuItem, "contextSaveAsToolStripMenuItem");
            this.contextSaveAsToolStripMenuItem.Name = "contextSaveAsToolStripMenuItem";
            this.contextSaveAsToolStripMenuItem.Click += new System.EventHandler(this.contextSaveAsToolStripMenuItem_Click);
            // 
            // contextCopyToolStripMenuItem
            // 
            resources.ApplyResources(this.contextCopyToolStripMenuItem, "contextCopyToolStripMenuItem");
            this.contextCopyToolStripMenuItem.Name = "contextCopyToolStripMenuItem";
            this.contextCopyToolStripMenuItem.Click += new System.EventHandler(this.contextCopyToolStripMenuItem_Click);
            // 
            // contextClearToolStripMenuItem
            // 
            resources.ApplyResources(this.contextClearToolStripMenuItem, "contextClearToolStripMenuItem");
            this.contextClearToolStripMenuItem.Name = "contextClearToolStripMenuItem";
            this.contextClearToolStripMenuItem.Click += new System.EventHandler(this.contextClearToolStripMenuItem_Click);
            // 
            // updateTimer
            // 
            this.updateTimer.Interval = 250;
            this.updateTimer.Tick += new System.EventHandler(this.UpdateTimer_Tick);
            // 
            // tableLayoutPanel
            // 
            resources.ApplyResources(this.tableLayoutPanel, "tableLayoutPanel");
            this.tableLayoutPanel.Controls.Add(this.detailsToolStrip, 0, 4);
            this.tableLayoutPanel.Controls.Add(this.sessionGroupBox, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.packageGroupBox, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.actionGroupBox, 0, 2);
            this.tableLayoutPanel.Controls.Add(this.statusGroupBox, 0, 3);
            this.tableLayoutPanel.Controls.Add(this.logGroupBox, 1, 0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            // 
            // detailsToolStrip
            // 
            resources.ApplyResources(this.detailsToolStrip, "detailsToolStrip");
            this.detailsToolStrip.BackColor = System.Drawing.Color.Transparent;
            this.detailsToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.detailsToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sessionLogToolStripButton,
            this.installHistoryToolStripButton});
            this.detailsToolStrip.Name = "detailsToolStrip";
            // 
            // sessionLogToolStripButton
            // 
            resources.ApplyResources(this.sessionLogToolStripButton, "sessionLogToolStripButton");
            this.sessionLogToolStripButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.sessionLogToolStripButton.AutoToolTip = false;
            this.sessionLogToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.sessionLogToolStripButton.Name = "sessionLogToolStripButton";
            this.sessionLogToolStripButton.Click += new System.EventHandler(this.logToolStripButton_Click);
            // 
            // installHistoryToolStripButton
            // 
            resources.ApplyResources(this.installHistoryToolStripButton, "installHistoryToolStripButton");
            this.installHistoryToolStripButton.AutoToolTip = false;
            this.installHistoryToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.installHistoryToolStripButton.Name = "installHistoryToolStripButton";
            this.installHistoryToolStripButton.Click += new System.EventHandler(this.installHistoryToolStripButton_Click);
            // 
            // sessionGroupBox
            // 
            resources.ApplyResources(this.sessionGroupBox, "sessionGroupBox");
            this.sessionGroupBox.Controls.Add(this.sessionToolStrip);
            this.sessionGroupBox.Name = "sessionGroupBox";
            this.sessionGroupBox.TabStop = false;
            // 
            // packageGroupBox
            // 
            resources.ApplyResources(this.packageGroupBox, "packageGroupBox");
            this.packageGroupBox.Controls.Add(this.packageComboBox);
            this.packageGroupBox.Name = "packageGroupBox";
            this.packageGroupBox.TabStop = false;
            // 
            // packageComboBox
            // 
            resources.ApplyResources(this.packageComboBox, "packageComboBox");
            this.packageComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.packageComboBox.FormattingEnabled = true;
            this.packageComboBox.Name = "packageComboBox";
            this.packageComboBox.SelectedIndexChanged += new System.EventHandler(this.packageComboBox_SelectedIndexChanged);
            // 
            // actionGroupBox
            // 
            resources.ApplyResources(this.actionGroupBox, "actionGroupBox");
            this.actionGroupBox.Controls.Add(this.statusToolStrip);
            this.actionGroupBox.Name = "actionGroupBox";
            this.actionGroupBox.TabStop = false;
            // 
            // statusToolStrip
            // 
            resources.ApplyResources(this.statusToolStrip, "statusToolStrip");
            this.statusToolStrip.BackColor = System.Drawing.Color.Transparent;
            this.statusToolStrip.CanOverflow = false;
            this.statusToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.statusToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.installToolStripButton,
            this.toolStripSeparator1,
            this.loadToolStripButton,
            this.verifyToolStripButton,
            this.startToolStripButton,
            this.cancelToolStripButton,
            this.toolStripSeparator2});
            this.statusToolStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusToolStrip.Name = "statusToolStrip";
            this.statusToolStrip.ShowItemToolTips = false;
            // 
            // installToolStripButton
            // 
            resources.ApplyResources(this.installToolStripButton, "installToolStripButton");
            this.installToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Install;
            this.installToolStripButton.Name = "installToolStripButton";
            this.installToolStripButton.Click += new System.EventHandler(this.installToolStripButton_Click);
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // loadToolStripButton
            // 
            resources.ApplyResources(this.loadToolStripButton, "loadToolStripButton");
            this.loadToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Load;
            this.loadToolStripButton.Name = "loadToolStripButton";
            this.loadToolStripButton.Click += new System.EventHandler(this.loadToolStripButton_Click);
            // 
            // verifyToolStripButton
            // 
            resources.ApplyResources(this.verifyToolStripButton, "verifyToolStripButton");
            this.verifyToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Verify;
            this.verifyToolStripButton.Name = "verifyToolStripButton";
            this.verifyToolStripButton.Click += new System.EventHandler(this.verifyToolStripButton_Click);
            // 
            // startToolStripButton
            // 
            resources.ApplyResources(this.startToolStripButton, "startToolStripButton");
            this.startToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Start;
            this.startToolStripButton.Name = "startToolStripButton";
            this.startToolStripButton.Click += new System.EventHandler(this.startToolStripButton_Click);
            // 
            // cancelToolStripButton
            // 
            resources.ApplyResources(this.cancelToolStripButton, "cancelToolStripButton");
            this.cancelToolStripButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.cancelToolStripButton.Image = global::EllaNex.TerminalInstaller.Properties.Resources.Cancel;
            this.cancelToolStripButton.Name = "cancelToolStripButton";
            this.cancelToolStripButton.Click += new System.EventHandler(this.cancelToolStripButton_Click);
            // 
            // toolStripSeparator2
            // 
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            this.toolStripSeparator2.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            // 
            // statusGroupBox
            // 
            resources.ApplyResources(this.statusGroupBox, "statusGroupBox");
            this.statusGroupBox.Controls.Add(this.loadListView);
            this.statusGroupBox.Controls.Add(this.statusPanel);
            this.statusGroupBox.Name = "statusGroupBox";
            this.statusGroupBox.TabStop = false;
            // 
            // loadListView
            // 
            resources.ApplyResources(this.loadListView, "loadListView");
            this.loadListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnHeader1,
            this.ColumnHeader2});
            this.loadListView.FullRowSelect = true;
            this.loadListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.loadListView.Name = "loadListView";
            this.loadListView.SmallImageList = this.smallImageList;
            this.loadListView.UseCompatibleStateImageBehavior = false;
            this.loadListView.View = System.Windows.Forms.View.Details;
            // 
            // ColumnHeader1
            // 
            resources.ApplyResources(this.ColumnHeader1, "ColumnHeader1");
            // 
            // ColumnHeader2
            // 
            resources.ApplyResources(this.ColumnHeader2, "ColumnHeader2");
            // 
            // logGroupBox
            // 
            resources.ApplyResources(this.logGroupBox, "logGroupBox");
            this.logGroupBox.Controls.Add(this.logTextBox);
            this.logGroupBox.Name = "logGroupBox";
            this.tableLayoutPanel.SetRowSpan(this.logGroupBox, 5);
            this.logGroupBox.TabStop = false;
            // 
            // logTextBox
            // 
            resources.ApplyResources(this.logTextBox, "logTextBox");
            this.logTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.logTextBox.ContextMenuStrip = this.contextMenuStrip;
            this.logTextBox.DetectUrls = false;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            // 
            // statusStrip
            // 
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar});
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Resize += new System.EventHandler(this.statusStrip_Resize);
            // 
            // TerminalInstallerForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.statusStrip);
            this.MaximizeBox = false;
            this.Name = "TerminalInstallerForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TerminalInstallerForm_FormClosing);
            this.Shown += new System.EventHandler(this.TerminalInstallerForm_Shown);
            this.sessionToolStrip.ResumeLayout(false);
            this.sessionToolStrip.PerformLayout();
            this.statusPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusIconPictureBox)).EndInit();
            this.contextMenuStrip.ResumeLayout(false);
            this.tableLayoutPanel.ResumeLayout(false);
            this.detailsToolStrip.ResumeLayout(false);
            this.detailsToolStrip.PerformLayout();
            this.sessionGroupBox.ResumeLayout(false);
            this.packageGroupBox.ResumeLayout(false);
            this.actionGroupBox.ResumeLayout(false);
            this.statusToolStrip.ResumeLayout(false);
            this.statusToolStrip.PerformLayout();
            this.statusGroupBox.ResumeLayout(false);
            this.logGroupBox.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Types

        /// <summary>
        /// The declared order is the install sequence walked by DoNextInstallAction; Done marks the
        /// end and starts nothing.
        /// </summary>
        private enum ActionTypeEnum
        {
            None = 0,
            Load = 1,
            Verify = 2,
            Start = 3,
            Done = 4,
        }

        /// <summary>
        /// The values double as indexes into largeImageList, so they must keep the order of its
        /// first five images.
        /// </summary>
        private enum StateEnum
        {
            Idle = 0,
            Success = 1,
            Warning = 2,
            Failed = 3,
            Working = 4,
        }

        /// <summary>
        /// These delegates let each handler re-post itself through BeginInvoke with the same
        /// parameters, so the work runs on the UI thread.
        /// </summary>
        private delegate void AppendTextDelegate(RichTextBox richTextBox, string text, bool bold);
        private delegate void CompleteDelegate(Loader.CompleteResultEnum completeResult);
        private delegate void LoadStateDelegate(Loader.LoadTypeEnum loadType, Loader.LoadStateEnum loadState, string version);
        private delegate void MobileIDDelegate();
        private delegate void PackageChangeDelegate();
        private delegate void ProgressDelegate(int percent);
        private delegate void ResetThreadSafeDelegate();
        private delegate void VerifyStateDelegate(Verifier.VerifyTypeEnum verifyType, Verifier.VerifyStateEnum verifyState);

        #endregion
    }
}
