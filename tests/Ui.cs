using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EllaNex.TerminalInstaller;
using EllaNex.TerminalInstaller.Properties;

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
                IntPtr handle = control.Handle;
                ready.Set();
                Application.Run();
            });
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
            _control.BeginInvoke(action);
        }

        // Waits until the condition, checked on the UI thread, holds; false when it does not in time
        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (Invoke(condition))
                {
                    return true;
                }
            }
            return false;
        }

        // The open form of that type, or null
        public static T OpenForm<T>() where T : Form
        {
            return Invoke(() => Application.OpenForms.OfType<T>().FirstOrDefault());
        }

        public static T Field<T>(object instance, string name)
        {
            return (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);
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

        // Clicks a tool strip button of the window, returning at once (the click may open a modal dialog)
        public void Click(string button)
        {
            Ui.BeginInvoke(() => Field<ToolStripItem>(button).PerformClick());
        }

        public void Dispose()
        {
            Ui.Invoke(() => Form.Close());
        }
    }
}
