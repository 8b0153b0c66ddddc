using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using EllaNex.SerialLoader;
using TerminalStandIn;

namespace EllaNex.Tests
{
    // A terminal stand-in, with a serial port to it opened as the program opens one
    internal sealed class TerminalLine : IDisposable
    {
        private static int _count;

        public readonly Terminal Terminal;
        public readonly SerialPort Port;

        public TerminalLine(Action<Terminal> options = null, bool open = true)
        {
            // Interlocked gives each line its own port name even when lines are made in parallel:
            // the first is "/dev/ttyUSB81".
            PortName = "/dev/ttyUSB" + (80 + Interlocked.Increment(ref _count));
            Terminal = new Terminal(PortName);
            if (options != null)
            {
                // Options run before Start, so settings such as NoGpsFix or BootPassword are in
                // place when the terminal starts.
                options(Terminal);
            }
            Terminal.Start();
            if (open)
            {
                Port = new SerialPort(PortName, 9600);
                Port.Open();
                MonoDataReceived.Start(Port);
            }
        }

        public string PortName { get; private set; }

        // Sends a console command while no loader class reads the port, and gives back the answer
        public string Command(string command)
        {
            // Leftover output would otherwise be taken as part of the answer.
            Port.DiscardInBuffer();
            Port.Write(command);
            string answer = string.Empty;
            // Reads until the "# " prompt ends the answer, polling every 50 ms; after 10 seconds
            // whatever came, possibly nothing, is returned.
            for (DateTime end = DateTime.Now.AddSeconds(10); !answer.EndsWith("# ") && DateTime.Now < end; Thread.Sleep(50))
            {
                answer += Port.ReadExisting();
            }
            return answer;
        }

        public void Dispose()
        {
            // Port is null when the line was made with open false.
            if (Port != null)
            {
                Port.Close();
            }
            Terminal.Dispose();
        }
    }

    // What a job reports, in order, waited for by what it contains
    internal sealed class Recorder
    {
        private readonly StringBuilder _log = new StringBuilder();

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public void Add(object item)
        {
            lock (_log)
            {
                _log.Append(item);
                Monitor.PulseAll(_log);
            }
        }

        // Waits for the text to appear after the mark given; false when it does not come in time
        public bool WaitFor(string text, int mark = 0, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (_log)
            {
                // Searching from the mark ignores text logged before it; a mark taken from Mark()
                // is never past the end, since the log only grows.
                while (_log.ToString().IndexOf(text, mark, StringComparison.Ordinal) < 0)
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    // Wait gives up the lock while waiting; the loop rechecks because a pulse may
                    // come from text that does not match.
                    Monitor.Wait(_log, left);
                }
                return true;
            }
        }

        public int Mark()
        {
            lock (_log) return _log.Length;
        }

        // Asserts that the items stand in this order
        public void AssertOrder(params string[] items)
        {
            string log = Log;
            int position = -1;
            foreach (string item in items)
            {
                // Each search starts past the previous match, so one occurrence never counts for
                // two items; an item not found gives -1 and fails.
                int next = log.IndexOf(item, position + 1, StringComparison.Ordinal);
                Xunit.Assert.True(next > position, "expected " + item + " after position " + position + " in " + log);
                position = next;
            }
        }
    }
}
