using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EllaNex.SerialLoader;
using EllaNex.TerminalInstaller;
using Xunit;

namespace EllaNex.Tests
{
    // The Terminal Installer's jobs, from its window, against the terminal stand-in
    [Collection("Window")]
    public class WindowJobTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "WindowJobTests-" + Guid.NewGuid());
        private readonly TerminalLine _line;
        private readonly InstallerWindow _window;

        public WindowJobTests()
        {
            // Passing false leaves the test's own port closed, so the window alone opens this port
            // name and Port stays null for Dispose.
            _line = new TerminalLine(null, false);
            // The load test expects two items, "ARM base" and "File system", one for each image
            // file named here, and the install test hashes the Demo.idppkg this writes.
            Packages.Create(_directory, "Demo", "<package luaFramework=\"true\"></package>", "ARMBase-1.0.bin", "FileSystem-2.0.img");
            // InstallerWindow resets Settings.Default before this runs, so only these three values
            // differ from the defaults in each test.
            _window = new InstallerWindow(settings =>
            {
                settings.Port = _line.PortName;
                settings.PackageDirectory = _directory;
                // This is 30 seconds, half of the 60 that WaitForLog waits by default.
                settings.VerifyLimitSeconds = 30;
            });
        }

        public void Dispose()
        {
            _window.Dispose();
            _line.Dispose();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ConnectShowsTheTerminalAndItsResets()
        {
            _window.Connect();
            // The lua prompt shows that the terminal answered after the connect, before the power
            // cycle is sent.
            Assert.True(_window.WaitForLog("lua> "));

            _line.Terminal.PowerCycle();
            Assert.True(_window.WaitForLog("Reset detected"));
            Assert.Contains("Terminal ID: 01234567", _window.Log);
            // The "Reset detected" text and trailing newlines are removed first, so the log must
            // end at the boot prompt that follows the reset.
            Assert.EndsWith("boot# ", _window.Log.Replace("Reset detected", "").TrimEnd('\n'));

            _window.Click("disconnectToolStripButton");
            // The status is polled because Click returns before the disconnect has run.
            Assert.True(Ui.WaitFor(() => _window.Form.statusTextLabel.Text == "Disconnected"));
        }

        [Fact]
        public void PortThatCannotBeOpenedAsksToRetryOrCancel()
        {
            // With the port path gone the connect fails, and the window's message box takes the
            // window's own title, read on the UI thread.
            File.Delete(_line.PortName);
            string title = Ui.Invoke(() => _window.Form.Text);
            _window.Click("connectToolStripButton");
            // Retry brings the same box back, so the second Answer finds a new box with the same
            // title and ends with Cancel.
            Ui.Answer(title, "Retry");
            Ui.Answer(title, "Cancel");
            Assert.Equal("Disconnected", _window.Status);
            Assert.DoesNotContain("Connected to", _window.Log);
        }

        [Fact]
        public void InstallLoadsVerifiesStartsAndKeepsHistory()
        {
            _window.Click("installHistoryToolStripButton");
            // The history dialog stays open and its row count is taken before the install, so the
            // check does not depend on rows that earlier runs left in the shared file.
            DataGrid grid = Ui.WaitForForm<InstallHistoryDialog>().dataGrid;
            int rows = Ui.Invoke(() => ((DataView)grid.DataSource).Count);
            _window.Connect();

            _window.Click("installToolStripButton");
            Assert.True(_window.WaitForLog("Install completed in"));
            Assert.Equal("Install completed", _window.Status);
            // After an install the list holds the verify items, not the load items.
            Assert.Equal(new[] { "IDP registration: Verified" }, _window.Items);
            Assert.Contains("ARM base 1.0", _window.Log);
            Assert.Contains("Start completed", _window.Log);

            string line = File.ReadAllLines(TerminalInstallerForm.GetCsvFilePath()).Last();
            // The last CSV line must end with the package name, the lowercase hex MD5 of its file,
            // the mobile ID and an empty notes field.
            Assert.EndsWith(",Demo," + Md5(Path.Combine(_directory, "Demo.idppkg")) + ",01234567SKY89AB,", line);
            // The open grid must gain the new row without being reopened.
            Assert.True(Ui.WaitFor(() => ((DataView)grid.DataSource).Count == rows + 1));
        }

        /// <summary>
        /// Each of the 16 hash bytes becomes two lowercase hex digits, so a byte of 10 gives "0a"
        /// and the result has 32 characters.
        /// </summary>
        private static string Md5(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        [Fact]
        public void LoadAloneLoadsThePackage()
        {
            _window.Connect();
            _window.Click("loadToolStripButton");
            Assert.True(_window.WaitForLog("Load completed in"));
            Assert.Equal(new[] { "ARM base: Loaded", "File system: Loaded" }, _window.Items);
        }

        [Fact]
        public void VerifyAloneVerifiesTheTerminal()
        {
            _window.Connect();
            _window.Click("verifyToolStripButton");
            Assert.True(_window.WaitForLog("Verify completed in"));
            Assert.Contains("Mobile ID is 01234567SKY89AB", _window.Log);
            Assert.Equal(new[] { "IDP registration: Verified" }, _window.Items);
        }

        [Fact]
        public void StartAloneStartsTheApplication()
        {
            _window.Connect();
            Assert.True(_window.WaitForLog("lua> "));
            // The power cycle brings the terminal back to its boot prompt, so the start job has
            // something to start.
            _line.Terminal.PowerCycle();
            Assert.True(_window.WaitForLog("Reset detected"));
            _window.Click("startToolStripButton");
            Assert.True(_window.WaitForLog("Start completed in"));
            // Only the text after the first "Start completed in" is searched, so the lua prompt
            // from before the power cycle does not count.
            Assert.True(Ui.WaitFor(() => _window.Form.logTextBox.Text.Split(new[] { "Start completed in" }, StringSplitOptions.None)[1].Contains("lua> ")));
        }

        [Fact]
        public void CancelStopsALoadAndAVerify()
        {
            _window.Connect();
            // Both clicks run in one UI call, so the cancel comes before any item can load and
            // both stay Pending.
            Ui.Invoke(() =>
            {
                _window.Field<ToolStripItem>("loadToolStripButton").PerformClick();
                _window.Field<ToolStripItem>("cancelToolStripButton").PerformClick();
            });
            Assert.True(_window.WaitForLog("Load cancelled"));
            Assert.Equal(new[] { "ARM base: Pending", "File system: Pending" }, _window.Items);

            _window.Click("verifyToolStripButton");
            // Waiting for "Verifying" makes the cancel hit a verify that is already running.
            Assert.True(_window.WaitForLog("Verifying"));
            _window.Click("cancelToolStripButton");
            Assert.True(_window.WaitForLog("Verify cancelled"));
            Assert.Equal("Verify cancelled", _window.Status);
        }

        [Fact]
        public void PackageThatIsNotAZipLoadsNothing()
        {
            File.WriteAllText(Path.Combine(_directory, "Broken.idppkg"), "not a zip");
            ComboBox packages = _window.Field<ComboBox>("packageComboBox");
            // Two items mean the window has picked up the new file beside Demo.
            Assert.True(Ui.WaitFor(() => packages.Items.Count == 2));
            Ui.Invoke(() => packages.SelectedItem = packages.Items.Cast<object>().Single(item => item.ToString() == "Broken"));
            _window.Connect();

            // An install with it fails at once
            _window.Click("installToolStripButton");
            Assert.True(Ui.WaitFor(() => _window.Status == "Load failed"));

            _window.Click("loadToolStripButton");
            // Three seconds with no "Loading package" entry show that a load with this package
            // does not start.
            Assert.False(_window.WaitForLog("Loading package", 3));
            Assert.Empty(_window.Items);
        }

        [Fact]
        public void SessionLogButtonHidesAndShowsTheLog()
        {
            int width = Ui.Invoke(() => _window.Form.Width);
            _window.Click("sessionLogToolStripButton");
            // Hiding the log panel narrows the window, and the second click must restore the exact
            // width taken before.
            Assert.True(Ui.WaitFor(() => !_window.Form.logTextBox.Parent.Visible && _window.Form.Width < width));
            Assert.EndsWith(">>", Ui.Invoke(() => _window.Field<ToolStripItem>("sessionLogToolStripButton").Text));

            _window.Click("sessionLogToolStripButton");
            Assert.True(Ui.WaitFor(() => _window.Form.logTextBox.Parent.Visible && _window.Form.Width == width));
        }

        [Fact]
        public void PackageListFollowsThePackageFolder()
        {
            string folder = Path.Combine(_directory, "other");
            Packages.Create(folder, "Other", null, "ARMAux-1.bin");
            ComboBox packages = _window.Field<ComboBox>("packageComboBox");
            Func<string[]> names = () => Ui.Invoke(() => packages.Items.Cast<object>().Select(item => item.ToString()).ToArray());
            Assert.Equal(new[] { "Demo" }, names());

            // Setting the folder through the options dialog must replace the list with the new
            // folder's packages alone.
            _window.SetOption("packageDirectoryTextBox", folder);
            Assert.True(Ui.WaitFor(() => names().SequenceEqual(new[] { "Other" })));

            Packages.Create(folder, "Added", null, "ARMAux-2.bin");
            // Files added to or deleted from the folder later must show in the list with no
            // further action.
            Assert.True(Ui.WaitFor(() => names().Contains("Added")));
            File.Delete(Path.Combine(folder, "Other.idppkg"));
            Assert.True(Ui.WaitFor(() => names().SequenceEqual(new[] { "Added" })));
        }
    }

    /// <summary>
    /// Classes in the same xunit collection do not run in parallel, so these tests never share the
    /// one UI thread and Settings.Default with WindowJobTests at the same time.
    /// </summary>
    [Collection("Window")]
    public class WindowCheckTests : IDisposable
    {
        /// <summary>
        /// Only some tests create this folder, so Dispose checks for it first.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "WindowCheckTests-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }

        [Fact]
        public void VerifyFailsACheckTheTerminalCannotPass()
        {
            using (TerminalLine line = new TerminalLine(terminal => terminal.NoGpsFix = true, false))
            using (InstallerWindow window = new InstallerWindow(settings =>
            {
                settings.Port = line.PortName;
                settings.VerifyLimitSeconds = 12;
                settings.VerifyFix = true;
            }))
            {
                window.Connect();
                window.Click("verifyToolStripButton");
                Assert.True(window.WaitForLog("Verify failed"));
                // The registration check still passes, so only the GPS item is marked Failed.
                Assert.Equal(new[] { "IDP registration: Verified", "GPS fix: Failed" }, window.Items);
                Assert.Contains("GPS fix failed", window.Log);
            }
        }

        [Fact]
        public void BootPasswordFromTheOptionsOpensAProtectedTerminal()
        {
            Packages.Create(_directory, "Plain", null, "ARMBase-1.0.bin");
            using (TerminalLine line = new TerminalLine(terminal => terminal.BootPassword = "secret", false))
            using (InstallerWindow window = new InstallerWindow(settings =>
            {
                settings.Port = line.PortName;
                settings.PackageDirectory = _directory;
            }))
            {
                // The password goes in through the options dialog before connecting; the log later
                // shows the terminal's password prompt.
                window.SetOption("bootPasswordTextBox", "secret");
                window.Connect();
                Assert.True(window.WaitForLog("lua> "));

                window.Click("installToolStripButton");
                Assert.True(window.WaitForLog("Install completed in"));
                Assert.Contains("password: ", window.Log);
            }
        }

        [Fact]
        public void InstallHistoryKeepsNotesDeletesAndExports()
        {
            string csvPath = TerminalInstallerForm.GetCsvFilePath();
            // The header and three rows written here are all the file holds, so every later count
            // is exact.
            File.WriteAllLines(csvPath, new[]
            {
                TerminalInstallerForm.GetCsvHeader(),
                "2026-01-01 10:00:00,pc,user,First,md5a,01234567SKY0001,",
                "2026-01-02 10:00:00,pc,user,Second,md5b,01234567SKY0002,",
                "2026-01-03 10:00:00,pc,user,Third,md5c,01234567SKY0003,",
            });
            using (InstallerWindow window = new InstallerWindow())
            {
                window.Click("installHistoryToolStripButton");
                InstallHistoryDialog history = Ui.WaitForForm<InstallHistoryDialog>();

                // Rows are newest first; the context menu exports the selected ones
                string export = Path.Combine(_directory, "export.csv");
                Directory.CreateDirectory(_directory);
                Ui.BeginInvoke(() =>
                {
                    // Rows show newest first, so row 0 is Third and the export holds the header
                    // and one row.
                    history.dataGrid.Select(0);
                    Ui.ClickMenuItem(history, history.dataGrid, "exportToolStripMenuItem");
                });
                Ui.Answer(CommonResource.Export, "Save", export);
                Assert.True(Ui.WaitFor(() => File.Exists(export) && File.ReadAllLines(export).Length == 2));
                Assert.Contains(",Third,", File.ReadAllLines(export)[1]);

                Ui.Invoke(() =>
                {
                    history.dataGrid.UnSelect(0);
                    // Row 2 is the oldest, First, and deleting it must rewrite the file without
                    // it.
                    history.dataGrid.Select(2);
                    Ui.ClickMenuItem(history, history.dataGrid, "deleteToolStripMenuItem");
                });
                Assert.True(Ui.WaitFor(() => !File.ReadAllText(csvPath).Contains(",First,")));
                Assert.Contains(",Third,", File.ReadAllText(csvPath));

                // A note, as the grid writes it into the rows shown (which follow the file)
                Assert.True(Ui.WaitFor(() =>
                {
                    // The edit is retried because the rows shown follow the file, and a reload can
                    // drop an edit made before it.
                    DataRowView row = ((DataView)history.dataGrid.DataSource).Cast<DataRowView>().First(shown => (string)shown["Package File"] == "Second");
                    row.BeginEdit();
                    row["Notes"] = "antenna, replaced by Zo\u00eb";
                    row.EndEdit();
                    // The comma in the note is written as a space, giving two spaces, so the line
                    // keeps its field count; the non-ASCII letter is kept.
                    return File.ReadAllText(csvPath).Contains(",Second,md5b,01234567SKY0002,antenna  replaced by Zo\u00eb");
                }));

                string exportAll = Path.Combine(_directory, "all.csv");
                Ui.BeginInvoke(() => Ui.Field<Button>(history, "exportButton").PerformClick());
                Ui.Answer(CommonResource.Export, "Save", exportAll);
                // After the delete two rows remain, so the full export holds the header and two
                // rows.
                Assert.True(Ui.WaitFor(() => File.Exists(exportAll) && File.ReadAllLines(exportAll).Length == 3));

                Ui.BeginInvoke(() => Ui.Field<Button>(history, "clearButton").PerformClick());
                // The confirmation box takes the history dialog's title, and OK must leave the
                // file at zero bytes.
                Ui.Answer(Ui.Invoke(() => history.Text), "OK");
                Assert.True(Ui.WaitFor(() => new FileInfo(csvPath).Length == 0));
            }
        }

        [Fact]
        public void InstallHistoryShowsTheRowsTheFileGains()
        {
            string csvPath = TerminalInstallerForm.GetCsvFilePath();
            File.WriteAllLines(csvPath, new[] { TerminalInstallerForm.GetCsvHeader(), "2026-01-01 10:00:00,pc,user,First,md5a,01234567SKY0001," });
            using (InstallerWindow window = new InstallerWindow())
            {
                window.Click("installHistoryToolStripButton");
                DataGrid grid = Ui.WaitForForm<InstallHistoryDialog>().dataGrid;
                // The grid draws its current cell with an edit box over it
                Func<string, bool> shows = text => grid.Controls.OfType<TextBox>().Where(box => box.Visible).Select(box => box.Text).SequenceEqual(new[] { text });
                // The grid shows its current cell in a visible edit box, which first holds the
                // only row's time.
                Assert.True(Ui.WaitFor(() => shows("2026-01-01 10:00:00")));

                File.AppendAllText(csvPath, "2026-01-02 10:00:00,pc,user,Second,md5b,01234567SKY0002," + Environment.NewLine);
                Assert.True(Ui.WaitFor(() => ((DataView)grid.DataSource).Count == 2));
                // The appended row, being newest, becomes the first row, so its time must show in
                // the current cell within five seconds.
                Assert.True(Ui.WaitFor(() => shows("2026-01-02 10:00:00"), 5));
            }
        }
    }
}
