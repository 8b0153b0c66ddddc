namespace EllaNex.SerialLoader {

  using System;
  using System.IO.Ports;
  using System.Reflection;
  using System.Threading;

  // Mono's SerialPort never raises DataReceived: call Start right after Open, and while the port is open
  // its own DataReceived is raised whenever bytes wait. Where the runtime raises the event itself, nothing happens.
  public static class MonoDataReceived {

    /// <summary>
    /// Both the Mono runtime check and the private OnDataReceived overload are found by reflection.
    /// If either is absent, no polling thread starts.
    /// </summary>
    public static void Start(SerialPort serialPort) {
      MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
      if (Type.GetType("Mono.Runtime") == null || onDataReceived == null) {
        return;
      }

      // One event-args instance, always reporting SerialData.Chars, is reused for every raise.
      object[] args = new object[] { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };
      Thread thread = new Thread(delegate() {
        // The loop ends on its own once the port closes, and the background thread never keeps the
        // process alive.
        while (serialPort.IsOpen) {
          try {
            if (serialPort.BytesToRead > 0) {
              onDataReceived.Invoke(serialPort, args);
            }
          } catch (Exception) {
            // the port was closed meanwhile
          }
          // Polls every 10 ms, so a handler may be raised again while bytes from the last raise
          // are still unread.
          Thread.Sleep(10);
        }
      });
      thread.Name = "DataReceived";
      thread.IsBackground = true;
      thread.Start();
    }
  }
}
