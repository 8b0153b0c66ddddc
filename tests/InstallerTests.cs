/*
 * Drives the installer window through its Options button and checks what the options password and
 * the boot password option do. OpenOptions clicks Options, answers the password dialog, waits for
 * that dialog to close and then looks for the options dialog, cancelling it if it opened. The
 * first test uses that result to show the options stay shut for a wrong password. The second test
 * checks that the boot password reaches the settings only in encrypted form, and only when the
 * option is accepted.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EllaNex.SerialLoader;
using EllaNex.TerminalInstaller;
using EllaNex.TerminalInstaller.Properties;
using Xunit;

namespace EllaNex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so only one installer window is
    /// open at a time.
    /// </summary>
    [Collection("Window")]
    public class OptionsTests
    {
        // Clicks Options and answers the options password; true when the options then open (they are cancelled)
        private static bool OpenOptions(InstallerWindow window, string password)
        {
            window.Click("optionsToolStripButton");
            OptionsPasswordDialog dialog = Ui.WaitForForm<OptionsPasswordDialog>();
            Ui.Invoke(() =>
            {
                // Single throws unless the dialog holds exactly one text box.
                dialog.Controls.OfType<TextBox>().Single().Text = password;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            // The password dialog must close whatever password was typed; only after that is the
            // options dialog looked for.
            Assert.True(Ui.WaitFor(() => !Application.OpenForms.OfType<OptionsPasswordDialog>().Any()));
            OptionsDialog options = null;
            // The result of WaitFor is ignored: a timeout just leaves options null, which is the
            // expected outcome for a wrong password.
            Ui.WaitFor(() => (options = Application.OpenForms.OfType<OptionsDialog>().FirstOrDefault()) != null, 3);
            if (options != null)
            {
                // Cancelling leaves no dialog open, so the next OpenOptions call starts from the
                // plain window.
                Ui.Invoke(() => ((Button)options.CancelButton).PerformClick());
            }
            return options != null;
        }

        [Fact]
        public void OptionsPasswordKeepsTheOptionsClosedUntilItIsGiven()
        {
            using (InstallerWindow window = new InstallerWindow(settings => settings.OptionsPassword = "letmein"))
            {
                // Both attempts use the same window, so a refused password must not block a later
                // correct one.
                Assert.False(OpenOptions(window, "wrong"));
                Assert.True(OpenOptions(window, "letmein"));
            }
        }

        [Fact]
        public void OptionsStoreTheBootPasswordEncryptedOnOkOnly()
        {
            using (InstallerWindow window = new InstallerWindow())
            {
                window.SetOption("bootPasswordTextBox", "boot secret");
                string stored = Settings.Default.BootPassword;
                Assert.NotEqual("boot secret", stored);
                Assert.Equal("boot secret", Password.Decrypt(stored, TerminalInstallerForm.CRYPTKEY));
                byte[] program = File.ReadAllBytes(typeof(TerminalInstallerForm).Assembly.Location);
                // Decoding from byte 0 and from byte 1 finds UTF-16 text whether it starts at an
                // even or an odd offset in the file.
                Assert.DoesNotContain("<RSAKeyValue>", Encoding.Unicode.GetString(program) + Encoding.Unicode.GetString(program, 1, program.Length - 1));

                // With the third argument false, the stored value must stay as it was after the
                // first call.
                window.SetOption("bootPasswordTextBox", "other", false);
                Assert.Equal(stored, Settings.Default.BootPassword);
            }
        }
    }
}
