using System.Linq;
using System.Windows.Forms;
using EllaNex.SerialLoader;
using EllaNex.TerminalInstaller;
using EllaNex.TerminalInstaller.Properties;
using Xunit;

namespace EllaNex.Tests
{
    [Collection("Window")]
    public class OptionsTests
    {
        // Clicks Options and answers the options password; true when the options then open (they are cancelled)
        private static bool OpenOptions(InstallerWindow window, string password)
        {
            window.Click("optionsToolStripButton");
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<OptionsPasswordDialog>().Any()));
            Ui.Invoke(() =>
            {
                OptionsPasswordDialog dialog = Application.OpenForms.OfType<OptionsPasswordDialog>().Single();
                dialog.Controls.OfType<TextBox>().Single().Text = password;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Assert.True(Ui.WaitFor(() => !Application.OpenForms.OfType<OptionsPasswordDialog>().Any()));
            OptionsDialog options = null;
            Ui.WaitFor(() => (options = Application.OpenForms.OfType<OptionsDialog>().FirstOrDefault()) != null, 3);
            if (options != null)
            {
                Ui.Invoke(() => ((Button)options.CancelButton).PerformClick());
            }
            return options != null;
        }

        [Fact]
        public void OptionsPasswordKeepsTheOptionsClosedUntilItIsGiven()
        {
            using (InstallerWindow window = new InstallerWindow(settings => settings.OptionsPassword = "letmein"))
            {
                Assert.False(OpenOptions(window, "wrong"));
                Assert.True(OpenOptions(window, "letmein"));
            }
        }

        // Opens the options from the window, types a boot password and closes them with the button given
        private static void SetBootPassword(InstallerWindow window, string bootPassword, bool ok)
        {
            window.Click("optionsToolStripButton");
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<OptionsDialog>().Any()));
            Ui.Invoke(() =>
            {
                OptionsDialog dialog = Application.OpenForms.OfType<OptionsDialog>().Single();
                Ui.Field<TextBox>(dialog, "bootPasswordTextBox").Text = bootPassword;
                ((Button)(ok ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
            });
            Assert.True(Ui.WaitFor(() => !Application.OpenForms.OfType<OptionsDialog>().Any()));
        }

        [Fact]
        public void OptionsStoreTheBootPasswordEncryptedOnOkOnly()
        {
            using (InstallerWindow window = new InstallerWindow())
            {
                SetBootPassword(window, "boot secret", true);
                string stored = Settings.Default.BootPassword;
                Assert.NotEqual("boot secret", stored);
                Assert.Equal("boot secret", Password.Decrypt(stored, TerminalInstallerForm.CRYPTKEY));

                SetBootPassword(window, "other", false);
                Assert.Equal(stored, Settings.Default.BootPassword);
            }
        }
    }
}
