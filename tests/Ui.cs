using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EllaNex.TerminalInstaller;
using EllaNex.TerminalInstaller.Properties;
using Xunit;

namespace EllaNex.Tests
{
    // The window tests' UI thread: one thread with a message loop, as the program's own
    internal static class Ui
    {
        private static readonly Control _control = Start();

        private static Control Start()
        {
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                control = new Control();
                // Reading Handle creates the window handle on this thread; Control.Invoke throws
                // on a control without one, and the handle's thread is where every Invoke runs.
                IntPtr handle = control.Handle;
                // Set only after the handle exists, so Start never returns a control that cannot
                // yet be invoked.
                ready.Set();
                // Application.Run with no form keeps the message loop running for the life of the
                // process; the thread is a background thread so the loop does not keep the test
                // process alive.
                Application.Run();
            });
            // Windows Forms and its common dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return control;
        }

        public static T Invoke<T>(Func<T> func)
        {
            return (T)_control.Invoke(func);
        }

        public static void Invoke(Action action)
        {
            _control.Invoke(action);
        }

        public static void BeginInvoke(Action action)
        {
            // Returns at once, unlike Invoke, which would block until a modal dialog the action
            // opens is closed.
            _control.BeginInvoke(action);
        }

        // Waits until the condition, checked on the UI thread, holds; false when it does not in time
        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Polls every 100 ms; with seconds at zero or below it returns false without checking.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (Invoke(condition))
                {
                    return true;
                }
            }
            return false;
        }

        // Waits for the one open form of that type, and gives it back
        public static T WaitForForm<T>() where T : Form
        {
            T form = null;
            // Two open forms of that type make SingleOrDefault throw rather than pick one.
            Assert.True(WaitFor(() => (form = Application.OpenForms.OfType<T>().SingleOrDefault()) != null), "no " + typeof(T).Name);
            return form;
        }

        public static T Field<T>(object instance, string name)
        {
            // Only fields declared on the instance's own type are found; a wrong name gives a null
            // FieldInfo and a NullReferenceException.
            return (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);
        }

        // Answers the open message box or file dialog with that title and button: types the file name, if any, and clicks the button
        public static void Answer(string title, string button, string fileName = null)
        {
            Form dialog = null;
            // Matching a button as well as the title keeps a window that only shares the title,
            // such as the main form, from being taken.
            Assert.True(WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form =>
                form.Text == title && form.Controls.OfType<Button>().Any(control => control.Text == button))) != null), "no " + title);
            Invoke(() =>
            {
                if (fileName != null)
                {
                    // The file name box is the editable combo box; drop-down list boxes take no
                    // typed text.
                    dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                }
                dialog.Controls.OfType<Button>().First(control => control.Text == button).PerformClick();
            });
            // Waiting for the dialog to close keeps the next Answer with the same title from
            // finding this one again, as when a Retry is followed by a second box.
            Assert.True(WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(dialog)));
        }

        // Clicks an item of a form's context menu, the menu shown over the control given
        public static void ClickMenuItem(Form form, Control control, string item)
        {
            // Showing with the control sets the menu's source control, as a right-click over it
            // would.
            Field<ContextMenuStrip>(form, "contextMenuStrip").Show(control, new Point(20, 20));
            Field<ToolStripItem>(form, item).PerformClick();
        }
    }

    // The Terminal Installer's main window, opened with the settings given over the defaults
    internal sealed class InstallerWindow : IDisposable
    {
        public readonly TerminalInstallerForm Form;

        public InstallerWindow(Action<Settings> settings = null)
        {
            Form = Ui.Invoke(() =>
            {
                // Settings.Default is shared by all tests, so it is reset before each window is
                // made.
                Settings.Default.Reset();
                Settings.Default.AssemblyDate = File.GetLastWriteTimeUtc(typeof(TerminalInstallerForm).Assembly.Location);
                if (settings != null)
                {
                    settings(Settings.Default);
                }
                TerminalInstallerForm form = new TerminalInstallerForm();
                form.Show();
                return form;
            });
        }

        public T Field<T>(string name)
        {
            return Ui.Field<T>(Form, name);
        }

        public string Log
        {
            get { return Ui.Invoke(() => Form.logTextBox.Text); }
        }

        public string Status
        {
            get { return Ui.Invoke(() => Form.statusTextLabel.Text); }
        }

        // The load or verify list, each item as "text: status"
        public string[] Items
        {
            // SubItems[1] is the status; an item without it would throw.
            get { return Ui.Invoke(() => Form.loadListView.Items.Cast<ListViewItem>().Select(item => item.Text + ": " + item.SubItems[1].Text).ToArray()); }
        }

        public bool WaitForLog(string text, int seconds = 60)
        {
            return Ui.WaitFor(() => Form.logTextBox.Text.Contains(text), seconds);
        }

        // Opens the options from the window, types into one of their text boxes and closes them with OK or Cancel
        public void SetOption(string textBox, string text, bool ok = true)
        {
            Click("optionsToolStripButton");
            OptionsDialog options = Ui.WaitForForm<OptionsDialog>();
            Ui.Invoke(() =>
            {
                Ui.Field<TextBox>(options, textBox).Text = text;
                ((Button)(ok ? options.AcceptButton : options.CancelButton)).PerformClick();
            });
            // Waits for the dialog to close before the test goes on.
            Assert.True(Ui.WaitFor(() => !Application.OpenForms.OfType<OptionsDialog>().Any()));
        }

        // Connects to the port of the settings, as the Connect button does
        public void Connect()
        {
            Click("connectToolStripButton");
            Assert.True(WaitForLog("Connected to "));
        }

        // Clicks a tool strip button of the window, returning at once (the click may open a modal dialog)
        public void Click(string button)
        {
            // BeginInvoke, because a modal dialog opened by the click would block Invoke until it
            // closed.
            Ui.BeginInvoke(() => Field<ToolStripItem>(button).PerformClick());
        }

        public void Dispose()
        {
            Ui.Invoke(() =>
            {
                // Copied first, because closing a form removes it from OpenForms during the loop;
                // dialogs left open by a failed test close too.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    form.Close();
                }
            });
        }
    }
}
