/*
 * Brings a device console to its base prompt, enters factory mode and runs a serial-flash erase,
 * reporting progress and the outcome through events. StartErase runs EraseThread on a background
 * thread. Each command clears a shared buffer before sending, DataReceived appends incoming
 * characters to it, and CheckForPrompt classifies its tail. ARMBase picks the way out of the
 * current mode: 0x04 bytes to leave Lua, a stop command, a break out of passthrough, or a forced
 * reset. Any exception in the thread ends in EraseThread's catch, which reports ProtocolError
 * unless a cancel is in progress; in that case AbortErase reports Cancelled.
 */
using System.Linq;

namespace EllaNex.SerialLoader {
  using System;
  using System.IO.Ports;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;

  public class Eraser {
    #region Public data
    public delegate void ProgressDelegate(int percent);
    public event ProgressDelegate Progress;

    public delegate void StatusDelegate(string text);
    public event StatusDelegate Status;

    public delegate void TextDelegate(string text);
    public event TextDelegate Text;

    public delegate void CompleteDelegate(Loader.CompleteResultEnum completeResult);
    public event CompleteDelegate Complete;
    #endregion

    #region Private data
    /// <summary>
    /// Count of '+' characters last reported; starting at -1 makes the first poll report even at
    /// zero marks.
    /// </summary>
    private int _progressCount;
    private const byte CR = 13;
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
      AVR_GPS,
    }

    private SerialPort _serialPort;
    private SerialDataReceivedEventHandler _serialDataReceivedEventHandler;
    private string _response;
    private Regex _okRegex = new Regex(@"\r\nOK\r\n\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");
    private Regex _errorRegex = new Regex(@"\r\nERROR\r\n\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");

    private Thread _eraseThread;
    private bool _abortRequest;
    #endregion

    #region Public methods
    public Eraser(SerialPort serialPort) {

      _serialPort = serialPort;
      _serialDataReceivedEventHandler = new SerialDataReceivedEventHandler(this.DataReceived);
      _serialPort.DataReceived += _serialDataReceivedEventHandler;
      _progressCount = -1;
    }

    /// <summary>
    /// Returns at once; the result arrives later through Complete from the erase thread.
    /// </summary>
    public void StartErase() {
      _eraseThread = new Thread(this.EraseThread);
      _eraseThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
      _eraseThread.Name = "Erase";
      _eraseThread.IsBackground = true;
      _eraseThread.Start();
    }

    /// <summary>
    /// Cancelled is raised even when no erase was running. The thread sees the flag still set when
    /// it catches its cancel exception, so it reports nothing itself. Join can also wait through
    /// the one-second probe sleeps in GetCLIMode, which never check the flag.
    /// </summary>
    public void AbortErase() {
      if (_eraseThread != null && _eraseThread.IsAlive) {
        _abortRequest = true;
        _eraseThread.Join();
        _eraseThread = null;
        _abortRequest = false;
      }
      this.CompleteEvent(Loader.CompleteResultEnum.Cancelled);
    }
    #endregion

    #region Private methods

    private void EraseThread() {
      this.StatusEvent("\rStarting erase\r");

      try {
        this.ARMBase();

        // Factory mode counts only when its own prompt comes back; any other recognised prompt
        // throws.
        if (this.SendCommand("factory\r", true) != CLIMode.ARM_BASEFACTORY) {
          throw new LoaderException("unexpected response on entering factory mode");
        }

        // Sent without waiting because the erase runs long; the loop below polls for its end for
        // up to 120 s, every 200 ms.
        this.SendCommand("sf erase\r", false);
        
        DateTime startTime = DateTime.Now;
        CLIMode cliMode;
        do {
          if (DateTime.Now.Subtract(startTime).TotalSeconds > 120) {
            throw new LoaderException("timeout waiting for erase to complete");
          }
          if (_abortRequest) {
            throw new LoaderException("cancel request");
          }
          Thread.Sleep(200);


          if (this.Progress != null) {
            // Progress assumes about 60 '+' marks for a full erase: 15 marks give 100*15/60 = 25%,
            // and more than 60 stays at 100. Only changes in the count are reported.
            int count = _response.Count( c => c == '+');
            if (count != _progressCount) {
              _progressCount = count;
              this.Progress(Math.Min(100, 100 * _progressCount / 60));
            }
          }

          cliMode = this.CheckForPrompt();
          // Returning to the factory prompt means the erase finished; any other recognised prompt
          // leaves the loop and throws.
          if (cliMode == CLIMode.ARM_BASEFACTORY) {
            this.CompleteEvent(Loader.CompleteResultEnum.Success);
            return;
          }
        } while (cliMode == CLIMode.UNKNOWN);
        throw new LoaderException("unexpected response while erasing");
      } catch (Exception e) {
        this.TextEvent("\rException: " + e.Message + "\r");
        if (!_abortRequest) {
          this.CompleteEvent(Loader.CompleteResultEnum.ProtocolError);
        }
      }
    }

    /// <summary>
    /// Returns true only when the application had to be stopped, and throws when the mode is
    /// unrecognised or cannot be left. lua+ gets two 0x04 bytes and lua gets one before stop. Boot
    /// and passthrough modes are left with "start nolua\r", and the resulting prompt is awaited.
    /// </summary>
    private bool ARMBase() {
      switch (this.GetCLIMode()) {
        case CLIMode.ARM_LUAPLUS:
          this.SendCommand("\x04", true);
          this.SendCommand("\x04", true);
          this.SendStop();
          return true;
        case CLIMode.ARM_LUA:
          this.SendCommand("\x04", true);
          this.SendStop();
          return true;
        case CLIMode.ARM_SHELL:
          this.SendStop();
          return true;
        case CLIMode.ARM_BASE:
        case CLIMode.ARM_BASEFACTORY:
          return false;
        case CLIMode.ARM_BOOT:
          this.SendCommand("start nolua\r", true);
          return false;
        case CLIMode.DSP_BOOT:
        case CLIMode.AVR_BOOT:
        case CLIMode.AVR_DIAG:
        case CLIMode.AVR_AT:
        case CLIMode.AVR_ATCRC:
          this.ExitPassthru();
          this.SendCommand("start nolua\r", true);
          return false;
        default:
          throw new LoaderException("command mode not recognized");
      }
    }

    /// <summary>
    /// Only the base prompt is accepted after stop; a shell prompt and any other prompt throw with
    /// different messages.
    /// </summary>
    private void SendStop() {
      switch (this.SendCommand("stop\r", true)) {
        case CLIMode.ARM_SHELL:
          throw new LoaderException("unknown service provider password");
        case CLIMode.ARM_BASE:
          break;
        default:
          throw new LoaderException("unexpected response to stop command");
      }
    }

    /// <summary>
    /// Holds a break, waits another 500 ms, then requires the ARM boot prompt after carriage
    /// returns.
    /// </summary>
    private void ExitPassthru() {
      this.SendBreak();
      Thread.Sleep(500);
      if (this.GetCLIModeAfterCR() != CLIMode.ARM_BOOT) {
        throw new LoaderException("unexpected response on passthru exit");
      }
    }

    /// <summary>
    /// Up to six carriage returns one second apart (retry 0 to 5), so about 6 s pass before it
    /// throws.
    /// </summary>
    private CLIMode GetCLIModeAfterCR() {
      lock (this) {
        _response = string.Empty;
      }
      for (int retry = 0; retry <= 5; retry++) {
        this.Send(CR);
        Thread.Sleep(1000);
        CLIMode cliMode = this.CheckForPrompt();
        if (cliMode != CLIMode.UNKNOWN) {
          return cliMode;
        }
      }
      throw new LoaderException("timeout waiting for prompt");
    }

    /// <summary>
    /// Probes five times, one second apart. With assumeAT the command index is rotated: retry 0
    /// maps to 4, sending AT first, and retries 1 to 4 map to 0 to 3. Index 2 sends nothing and
    /// index 3 adds a 2-second wait.
    /// </summary>
    private CLIMode GetCLIMode(bool assumeAT = false) {
      lock (this) {
        _response = string.Empty;
      }
      for (int retry = 0; retry < 5; retry++) {
        int command = retry;
        if (assumeAT) {
          command += 4;
          if (command > 4) {
            command -= 5;
          }
        }
        switch (command) {
          case 0:
            this.Send(CR);
            break;
          case 1:
            this.Send(CR);
            break;
          case 3:
            this.Send("");
            Thread.Sleep(2000);
            break;
          case 4:
            this.Send("AT\r");
            break;
          default:
            break;
        }
        Thread.Sleep(1000);
        CLIMode cliMode = this.CheckForPrompt();
        if (cliMode != CLIMode.UNKNOWN) {
          return cliMode;
        }
      }

      // When no prompt was recognised it sends a break, then bytes 0x02 and 0x12, and
      // InterruptReset waits up to 10 s. ARM_BOOT is returned whichever boot prompt ended that
      // wait; the password prompt or a timeout throws instead.
      this.SendBreak();
      Thread.Sleep(500);

      this.Send("\x02");
      Thread.Sleep(100);
      this.Send("\x12");
      this.InterruptReset(10);       
      return CLIMode.ARM_BOOT;      
    }

    /// <summary>
    /// Clearing first means only the reply to this command can match. With wait it polls every 100
    /// ms for up to 30 s, resending a carriage return every 5 s and checking for cancel; without
    /// wait it returns UNKNOWN after any delay.
    /// </summary>
    private CLIMode SendCommand(string command, bool wait, int delaySecs = 0) {
      lock (this) {
        _response = string.Empty;
      }
      this.Send(command);
      if (delaySecs != 0) {
        Thread.Sleep(delaySecs * 1000);
      }
      CLIMode cliMode = CLIMode.UNKNOWN;
      if (wait) {
        DateTime startTime = DateTime.Now;
        DateTime bootTime = DateTime.Now;
        do {
          if (DateTime.Now.Subtract(startTime).TotalSeconds > 30) {
            throw new LoaderException("timeout waiting for prompt");
          }
          if (DateTime.Now.Subtract(bootTime).TotalSeconds > 5) {
            bootTime = DateTime.Now;
            this.Send("\r");
          }

          if (_abortRequest) {
            throw new LoaderException("cancel request");
          }
          Thread.Sleep(100);
          cliMode = this.CheckForPrompt();
        } while (cliMode == CLIMode.UNKNOWN);
      }
      return cliMode;
    }

    private void TextEvent(string text) {
      if (this.Text != null) {
        this.Text(text);
      }
    }

    private void StatusEvent(string text) {
      if (this.Status != null) {
        this.Status(text);
      }
    }

    private void CompleteEvent(Loader.CompleteResultEnum result) {
      if (this.Complete != null) {
        this.Complete(result);
      }
    }

    /// <summary>
    /// Runs on the port's event thread. Each byte maps to the char with the same code, and Text
    /// subscribers run under the lock.
    /// </summary>
    private void DataReceived(object sender, SerialDataReceivedEventArgs e) {
      lock (this) {
        byte[] data = new byte[1];
        StringBuilder text = new StringBuilder();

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
    /// Classifies only the buffer's tail, in a fixed order; every caller treats UNKNOWN as a reason
    /// to keep waiting.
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
    /// Within timeoutSecs it answers each trailing "..." with a Ctrl-B pair and returns false at an
    /// ARM or AVR boot prompt. Polls every 100 ms, and each Ctrl-B pass adds another 100 ms.
    /// </summary>
    private bool InterruptReset(int timeoutSecs) {
      DateTime start = DateTime.Now;
      while (DateTime.Now.Subtract(start).TotalSeconds < timeoutSecs) {
        if (_response.EndsWith("...")) {
          this.SendCtrlB();
        } else {
          CLIMode cliModeNew = CheckForPrompt();
          if (cliModeNew == CLIMode.ARM_BOOT || cliModeNew == CLIMode.AVR_BOOT) {
            return false;
          }
          if (cliModeNew == CLIMode.AVR_GPS) {
            return true;
          }
          if (cliModeNew == CLIMode.ARM_BOOTPASSWORD) {
            throw new LoaderException("boot password required");
          }
        }

        Thread.Sleep(100);
      }
      throw new LoaderException("timeout waiting for reset");
    }

    /// <summary>
    /// Write errors are not caught here; they reach EraseThread's catch and end as ProtocolError.
    /// </summary>
    private void Send(string text) {
      if (text != null) {
        if (_serialPort != null && _serialPort.IsOpen) {
          _serialPort.Write(text);
        }
      }
    }

    /// <summary>
    /// Writes one raw byte, used for the carriage return.
    /// </summary>
    private void Send(byte b) {
      if (_serialPort != null && _serialPort.IsOpen) {
        _serialPort.Write(new byte[]{b}, 0, 1);
      }
    }

    /// <summary>
    /// The break is held for 500 ms, so each call blocks about that long.
    /// </summary>
    private void SendBreak() {
      if (_serialPort != null && _serialPort.IsOpen) {
        _serialPort.BreakState = true;
        Thread.Sleep(500);
        _serialPort.BreakState = false;
      }
    }

    private void SendCtrlB() {
      this.Send("\x02");
      Thread.Sleep(100);
      this.Send("\x02");
    }

    /// <summary>
    /// Nulling the port under the lock DataReceived uses makes its next port check stop the read
    /// loop.
    /// </summary>
    public void Dispose() {
      if (_serialPort != null) {
        _serialPort.DataReceived -= _serialDataReceivedEventHandler;
        lock (this) {
          _serialPort = null;
        }
      }
    }
    #endregion
  }
}
