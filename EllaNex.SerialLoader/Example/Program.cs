/*
 * Command-line front end that opens the named port at 9600 baud, 8 data bits, no parity and one
 * stop bit, then runs an Eraser or a Loader on it. The worker's text, status and progress are
 * echoed to the console. Both workers finish asynchronously, so Main hooks one shared completion
 * delegate and blocks until it fires, then disposes the worker and closes the port.
 */
namespace EllaNex.SerialLoader.Example {

  using System;
  using System.IO.Ports;
  using System.Linq;
  using System.Threading;

  // Erases a terminal, or loads a package on it, over the serial port given:
  //   Example.exe <port> erase
  //   Example.exe <port> load <package.idppkg> [image files...]
  public static class Program {

    public static int Main(string[] args) {
      // Erase needs only the port and the verb, while load also needs a package path, so it needs
      // at least three arguments.
      if (args.Length < 2 || (args[1] != "erase" && (args[1] != "load" || args.Length < 3))) {
        Console.Error.WriteLine("usage: Example.exe <port> erase | load <package.idppkg> [image files...]");
        return 2;
      }

      SerialPort serialPort = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
      serialPort.Open();
      MonoDataReceived.Start(serialPort);

      // The delegate is raised on the worker's thread, and the captured result is read only after
      // WaitOne returns.
      ManualResetEvent completed = new ManualResetEvent(false);
      Loader.CompleteResultEnum result = Loader.CompleteResultEnum.Success;
      Loader.CompleteDelegate complete = delegate(Loader.CompleteResultEnum completeResult) {
        result = completeResult;
        completed.Set();
      };

      if (args[1] == "erase") {
        Eraser eraser = new Eraser(serialPort);
        eraser.Text += Console.Write;
        eraser.Status += Console.Write;
        eraser.Progress += delegate(int percent) { Console.Write(" [" + percent + "%] "); };
        // The event uses Eraser's own delegate type, so the shared delegate is wrapped in it
        // instead of being added directly.
        eraser.Complete += new Eraser.CompleteDelegate(complete);
        eraser.StartErase();
        completed.WaitOne();
        eraser.Dispose();
      } else {
        Loader loader = new Loader(serialPort);
        loader.Text += Console.Write;
        loader.Status += Console.Write;
        loader.Progress += delegate(int percent) { Console.Write(" [" + percent + "%] "); };
        loader.LoadState += delegate(Loader.LoadTypeEnum loadType, Loader.LoadStateEnum loadState, string version) {
          Console.WriteLine("\n{0} {1}: {2}", loadType, version, loadState);
        };
        loader.TerminalID += delegate(string terminalID) { Console.WriteLine("\nTerminal ID {0}", terminalID); };
        loader.Complete += complete;
        // Any arguments after the package are extra image files, and null is passed when there are
        // none.
        loader.StartPackageDownload(args[2], args.Length > 3 ? args.Skip(3).ToArray() : null);
        completed.WaitOne();
        loader.Dispose();
      }

      serialPort.Close();
      Console.WriteLine("\n{0}: {1}", args[1], result);
      // The exit code is 0 on success, 1 for any other result and 2 for bad usage.
      return result == Loader.CompleteResultEnum.Success ? 0 : 1;
    }
  }
}
