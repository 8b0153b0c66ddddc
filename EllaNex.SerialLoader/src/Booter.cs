/*
 * Watches a serial console for a device prompt and, on request, sends a start command once the
 * boot or base prompt appears. StartBoot runs a background loop that polls every 250 ms until
 * AbortBoot. Meanwhile the port's DataReceived handler appends incoming characters to a shared
 * response buffer, taking a lock on this object. Start arms a 20-second window. Within it the loop
 * nudges the device with carriage returns, answers a trailing "..." with Ctrl-B, and raises
 * Complete with Success, WrongState or Timeout. A boot or base prompt within 5 seconds of a Ctrl-B
 * raises Reset.
 */
namespace EllaNex.SerialLoader {

  using System;
  using System.IO.Ports;
  using System.Text.RegularExpressions;
  using System.Threading;

  public class Booter {

    public delegate void TextDelegate(string text);
    /// <summary>
    /// Raised on the serial port's event thread with each chunk of received text.
    /// </summary>
    public event TextDelegate Text;

    public delegate void CompleteDelegate(Loader.CompleteResultEnum completeResult);
    public event CompleteDelegate Complete;

    public delegate void ResetDelegate();
    public event ResetDelegate Reset;

    /// <summary>
    /// Set by Start and reset to MinValue when the request ends; MinValue means no start is
    /// pending, which both Starting and the loop test.
    /// </summary>
    private DateTime _startTime = DateTime.MinValue;
    /// <summary>
    /// Time the last Ctrl-B was sent; a boot or base prompt less than 5 seconds later counts as a
    /// reset.
    /// </summary>
    private DateTime _resetTime = DateTime.MinValue;
    /// <summary>
    /// Time the last boot or base prompt was seen; 25 seconds later the loop sends a carriage
    /// return and clears it, so it only repeats after another prompt.
    /// </summary>
    private DateTime _promptTime = DateTime.MinValue;

    private SerialPort _serialPort;
    private SerialDataReceivedEventHandler _serialDataReceivedEventHandler;
    /// <summary>
    /// Console text since the last clear; DataReceived appends to it, and only its tail is examined
    /// for prompts.
    /// </summary>
    private string _response;

    /// <summary>
    /// These match OK or ERROR followed by a star and four hex digits at the very end of the
    /// buffer, which CheckForPrompt maps to AVR_ATCRC.
    /// </summary>
    private Regex _okRegex = new Regex(@"\r\nOK\r\n\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");
    private Regex _errorRegex = new Regex(@"\r\nERROR\r\n\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");
    private Regex _evntRegex = new Regex(@"\r\n%EVNT: (?<DataCount>\d+),(?<Signed>\d+),(?<MTID>\d+),(?<TimeStamp>\d+),(?<Class>\d+),(?<SubClass>\d+),(?<Priority>[0-4]),(?<Data>.*)\r\n");

    private Thread _bootThread;
    /// <summary>
    /// Read once per 250 ms pass; AbortBoot sets it and waits for the loop to exit.
    /// </summary>
    private bool _abortRequest;

    private enum CLIMode {
      UNKNOWN,
      ARM_BOOT,
      ARM_BOOTPASSWORD,
      ARM_BASE,
      ARM_BASEFACTORY,
      ARM_SHELL,
      ARM_LUA,
      ARM_LUAPLUS,
      DSP_BOOT,
      AVR_BOOT,
      AVR_DIAG,
      AVR_AT,
      AVR_ATCRC,
      AVR_SPPASSWORD,
    }

    /// <summary>
    /// Subscribes at once so text is collected even before StartBoot; the delegate is kept so
    /// Dispose can remove the same instance.
    /// </summary>
    public Booter(SerialPort serialPort) {

      _serialPort = serialPort;
      _serialDataReceivedEventHandler = new SerialDataReceivedEventHandler(this.DataReceived);
      _serialPort.DataReceived += _serialDataReceivedEventHandler;
    }

    public void StartBoot() {
      _bootThread = new Thread(this.BootThread);
      _bootThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
      _bootThread.Name = "Boot";
      _bootThread.IsBackground = true;
      _bootThread.Start();
    }

    /// <summary>
    /// Blocks until the loop finishes its current pass, then clears the flag so StartBoot can run
    /// again; does nothing when no boot thread is alive.
    /// </summary>
    public void AbortBoot() {
      if (_bootThread != null && _bootThread.IsAlive) {
        _abortRequest = true;
        _bootThread.Join();
        _bootThread = null;
        _abortRequest = false;
      }
    }

    /// <summary>
    /// Only the running boot loop acts on this, so StartBoot must have been called for a start to
    /// happen.
    /// </summary>
    public void Start() {
      _startTime = DateTime.Now;
    }

    /// <summary>
    /// True from Start until the request ends in Success, WrongState or Timeout.
    /// </summary>
    public bool Starting {
      get {
        return _startTime != DateTime.MinValue;
      }
    }

    private void BootThread() {
      DateTime bootCRTime = DateTime.Now;
      CLIMode cliMode;
      lock (this) {
        // Starts from an empty buffer so text received before the thread began cannot match a
        // prompt.
        _response = string.Empty;
      }
      Send("\r");
      do {      
        if (_promptTime != DateTime.MinValue) {
          if (DateTime.Now.Subtract(_promptTime).TotalSeconds > 25) {
            _promptTime = DateTime.MinValue;
            Send("\r");
          }
        }

        // While a start is pending a carriage return goes out every 5 seconds, giving the device
        // about four chances before the 20-second timeout below.
        if (_startTime != DateTime.MinValue) {
          if (DateTime.Now.Subtract(bootCRTime).TotalSeconds > 5) {
            bootCRTime = DateTime.Now;
            Send("\r");
          }
        }

        if (_startTime != DateTime.MinValue) {
          if (DateTime.Now.Subtract(_startTime).TotalSeconds > 20) {
            _startTime = DateTime.MinValue;
            this.CompleteEvent(Loader.CompleteResultEnum.Timeout);
          }
        }

        // The Ctrl-B pair repeats on every pass while the buffer still ends with "...", and the
        // time is noted for the Reset check.
        if (_response.EndsWith("...")) {
          _resetTime = DateTime.Now;
          this.SendCtrlB();
        }

        cliMode = this.CheckForPrompt();
        // Clearing the buffer stops the same prompt from matching again on the next pass.
        if (cliMode == CLIMode.ARM_BOOT || cliMode == CLIMode.ARM_BASE) {
          lock (this) {
            _response = string.Empty;
          }
          _promptTime = DateTime.Now;
          // Example: Ctrl-B at 10.0 s and a prompt at 12.5 s give 2.5 < 5, so Reset fires; with no
          // Ctrl-B, _resetTime is MinValue and the difference is far larger.
          if (DateTime.Now.Subtract(_resetTime).TotalSeconds < 5) {
            _resetTime = DateTime.MinValue;
            this.ResetEvent();
          }

          if (_startTime != DateTime.MinValue) {
            _startTime = DateTime.MinValue;
            Send("start\r");
            this.CompleteEvent(Loader.CompleteResultEnum.Success);
          }
        } else {
          // Any other recognised prompt while a start is pending ends it as WrongState;
          // unrecognised text just keeps the loop waiting.
          if (cliMode != CLIMode.UNKNOWN && _startTime != DateTime.MinValue) {
            _startTime = DateTime.MinValue;
            this.CompleteEvent(Loader.CompleteResultEnum.WrongState);
          }
        }

        Thread.Sleep(250);
      } while (!_abortRequest);
    }

    private void TextEvent(string text) {
      if (this.Text != null) {
        this.Text(text);
      }
    }

    private void ResetEvent() {
      if (this.Reset != null) {
        this.Reset();
      }
    }

    private void CompleteEvent(Loader.CompleteResultEnum completeResult) {
      if (this.Complete != null) {
        this.Complete(completeResult);
      }
    }

    /// <summary>
    /// Reads one byte at a time and casts each to char, so every byte becomes the character with
    /// the same code 0-255 with no multi-byte decoding. Text subscribers run while the lock is
    /// held.
    /// </summary>
    private void DataReceived(object sender, SerialDataReceivedEventArgs e) {
      lock (this) {
        byte[] data = new byte[1];
        System.Text.StringBuilder text = new System.Text.StringBuilder();

        while (_serialPort != null && _serialPort.IsOpen && _serialPort.BytesToRead > 0) {
          if (_serialPort != null) {
            _serialPort.Read(data, 0, 1);
          }
          text.Append((char)data[0]);
        }
        if (text.Length > 0) {
          string textString = text.ToString();
          this.TextEvent(textString);
          _response += textString;
        }
      }
    }

    /// <summary>
    /// Only the tail of the buffer is tested, so output after a prompt hides it. Example:
    /// "\r\nfactory# " does not end with "\r\n# ", because "y" precedes "# ", so the ARM_BASE test
    /// does not catch it. Several different prompts map to AVR_DIAG.
    /// </summary>
    private CLIMode CheckForPrompt() {

      if (_response.EndsWith("\r\nlua+ ")) {
        return CLIMode.ARM_LUAPLUS;
      }
      if (_response.EndsWith("\r\nlua> ")) {
        return CLIMode.ARM_LUA;
      }
      if (_response.EndsWith("\r\nshell> ")) {
        return CLIMode.ARM_SHELL;
      }
      if (_response.EndsWith("\r\n# ")) {
        return CLIMode.ARM_BASE;
      }
      if (_response.EndsWith("\r\nfactory# ")) {
        return CLIMode.ARM_BASEFACTORY;
      }
      if (_response.EndsWith("\r\nboot# ")) {
        return CLIMode.ARM_BOOT;
      }
      if (_response.EndsWith("\r\nuC boot> ")) {
        return CLIMode.AVR_BOOT;
      }
      if (_response.EndsWith("\r\npassword: ")) {
        return CLIMode.ARM_BOOTPASSWORD;
      }
      if (_response.EndsWith("\r\nDSP boot> ")) {
        return CLIMode.DSP_BOOT;
      }
      if (_response.EndsWith("\r\nuC diag> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_response.EndsWith("\r\nuC sp> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_response.EndsWith("\r\nuC SP> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_response.EndsWith("\r\nPassword> ")) {
        return CLIMode.AVR_SPPASSWORD;
      }
      if (_response.EndsWith("\r\n> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_response.EndsWith("\r\nuC fact> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_response.EndsWith("\r\nuCFact> ")) {
        return CLIMode.AVR_DIAG;
      }
      if (_okRegex.IsMatch(_response)) {
        return CLIMode.AVR_ATCRC;
      }
      if (_response.EndsWith("\r\nOK\r\n")) {
        return CLIMode.AVR_AT;
      }
      if (_errorRegex.IsMatch(_response)) {
        return CLIMode.AVR_ATCRC;
      }
      if (_response.EndsWith("\r\nERROR\r\n")) {
        return CLIMode.AVR_AT;
      }
      return CLIMode.UNKNOWN;
    }

    /// <summary>
    /// Does nothing when the port is null or closed, as after Dispose.
    /// </summary>
    private void Send(string text) {
      if (text != null) {
        if (_serialPort != null && _serialPort.IsOpen) {
          try {
            _serialPort.Write(text);
          } catch (Exception) {
            // the port is gone (a start then times out)
          }
        }
      }
    }

    /// <summary>
    /// Two 0x02 bytes 100 ms apart; the caller blocks for that time.
    /// </summary>
    private void SendCtrlB() {
      this.Send("\x02");
      Thread.Sleep(100);
      this.Send("\x02");
    }

    /// <summary>
    /// Detaches first, then nulls the port under the lock DataReceived holds, so a read loop
    /// already running finishes its chunk and later checks see null.
    /// </summary>
    public void Dispose() {
      if (_serialPort != null) {
        _serialPort.DataReceived -= _serialDataReceivedEventHandler;
        lock (this) {
          _serialPort = null;
        }
      }
    }
  }
}
