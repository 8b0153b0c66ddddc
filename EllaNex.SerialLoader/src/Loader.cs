/*
 * Drives a terminal's text command line over a serial port to load firmware images from a package.
 * StartPackageDownload runs LoadThread on a background thread, which reaches the boot prompt,
 * reads installed versions from "info", may raise the baud rate, sends each image whose version
 * differs, then restores the rate. Incoming bytes build up in _response through DataReceived on
 * the port's event thread. SendCommand clears that buffer and WaitForPrompt polls it, naming the
 * CLI mode from the prompt at its end. Outcomes are reported through events, and Complete fires at
 * most once.
 */
namespace EllaNex.SerialLoader {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Ports;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;
  using EllaNex.Common;

  public class Loader {
    #region Public data
    public enum CompleteResultEnum {
      Success,
      Cancelled,
      Timeout,
      ProtocolError,
      WrongState,
    }

    /// <summary>
    /// Members follow FirmwareImage.ImageType in the same order, because LoadStateEvent converts
    /// between the two by numeric value.
    /// </summary>
    public enum LoadTypeEnum {
      DSPBoot,
      DSPApplication,
      DSPConfiguration,
      AVRBoot,
      AVRApplication,
      AVREMS,
      ARMBoot,
      ARMBase,
      ARMAux,
      FileSystem,
    }

    public enum LoadStateEnum {
      None,
      Loading,
      Present,
      Loaded,
      Failed,
    }

    public enum TargetRestartEnum {
      None,
    }

    public delegate void ProgressDelegate(int percent);
    public event ProgressDelegate Progress;

    public delegate void StatusDelegate(string text);
    public event StatusDelegate Status;

    public delegate void TextDelegate(string text);
    public event TextDelegate Text;

    public delegate void LoadStateDelegate(LoadTypeEnum loadType, LoadStateEnum loadState, string version);
    public event LoadStateDelegate LoadState;

    public delegate void CompleteDelegate(CompleteResultEnum completeResult);
    public event CompleteDelegate Complete;

    public delegate void TerminalIDDelegate(string terminalID);
    public event TerminalIDDelegate TerminalID;

    /// <summary>
    /// The rate is switched only when this is above the port's current rate, so the default 0 keeps
    /// the port's speed.
    /// </summary>
    public int MaximumBaud { get; set; }
    /// <summary>
    /// When set, "format" is sent at the boot prompt before "info".
    /// </summary>
    public bool TargetFormat { get; set; }
    public TargetRestartEnum TargetRestart { get; set; }
    /// <summary>
    /// This password is tried last, after the per-terminal one and those in the package.
    /// </summary>
    public string BootPassword { get; set; }
    #endregion

    #region Private data
    private const int TIMEOUT_SECS = 10;
    /// <summary>
    /// Data is written in blocks of this size, and cancellation and progress are checked between
    /// blocks.
    /// </summary>
    private const int BLOCK_SIZE = 256;
    private enum CLIMode {
      UNKNOWN,
      ARM_BOOT,
      ARM_BOOTPASSWORD,
      ARM_BASE,
      ARM_BASEFACTORY,
      ARM_SHELL,
      ARM_LUA,
      ARM_LUAPLUS,
      AVR_DIAG,
      AVR_AT,
    }

    private SerialPort _serialPort;
    private SerialDataReceivedEventHandler _serialDataReceivedEventHandler;
    /// <summary>
    /// Holds everything received since the last clear. DataReceived appends under lock(this) and
    /// the load thread clears it under the same lock.
    /// </summary>
    private string _response;
    /// <summary>
    /// The prompts pair by index with _promptModes. A prompt counts only when it ends the response
    /// and follows a CRLF.
    /// </summary>
    private static string[] _prompts = new string[] { "lua+ ", "lua> ", "shell> ", "# ", "factory# ", "boot# ", "password: ", "uC diag> " };
    private static CLIMode[] _promptModes = new CLIMode[] { CLIMode.ARM_LUAPLUS, CLIMode.ARM_LUA, CLIMode.ARM_SHELL, CLIMode.ARM_BASE, CLIMode.ARM_BASEFACTORY, CLIMode.ARM_BOOT, CLIMode.ARM_BOOTPASSWORD, CLIMode.AVR_DIAG };
    /// <summary>
    /// Matches a response ending in an OK or ERROR line, optionally followed by a "*" line with
    /// four hex digits, for example "\r\nOK\r\n*1A2B\r\n".
    /// </summary>
    private Regex _atRegex = new Regex(@"\r\n(OK|ERROR)\r\n(\*[0-9A-F]{4}\r\n)?$");
    private Regex _terminalIDRegex = new Regex(@"Terminal ID: (?<id>\S+)\r\n");
    /// <summary>
    /// Matches "info" lines such as "\r\nARMBase 2.1", giving ARMBase and "2.1". The lookahead
    /// leaves the closing CRLF unconsumed so the next line can start with it.
    /// </summary>
    private Regex _imageRegex = new Regex(@"\r\n(?<type>[A-Za-z]+) (?<version>\S+)(?=\r\n)");
    private Crc16 _crc = new Crc16(InitialCrcValue.NonZero1);

    private string _packagePath;
    private string[] _filenames;
    private Package _package;
    private string _terminalID;
    /// <summary>
    /// Only the bytes of images that will actually be sent are counted, so progress reaches 100 on
    /// the last block.
    /// </summary>
    private int _totalBytes;
    private int _loadedBytes;

    private Thread _loadThread;
    /// <summary>
    /// The load thread polls this flag in every wait loop and in the block loop, and throws when it
    /// is set.
    /// </summary>
    private bool _abortRequest;
    private bool _completed;
    #endregion

    #region Public methods
    /// <summary>
    /// The handler is hooked at construction, so output starts collecting in _response right away.
    /// </summary>
    public Loader(SerialPort serialPort) {

      _serialPort = serialPort;
      _serialDataReceivedEventHandler = new SerialDataReceivedEventHandler(this.DataReceived);
      _serialPort.DataReceived += _serialDataReceivedEventHandler;
    }

    /// <summary>
    /// Returns at once, and the result arrives through Complete. The port must stay open and the
    /// Loader undisposed until then.
    /// </summary>
    public void StartPackageDownload(string packagePath, string[] filenames) {
      _packagePath = packagePath;
      _filenames = filenames;
      _loadThread = new Thread(this.LoadThread);
      _loadThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
      _loadThread.Name = "Load";
      _loadThread.IsBackground = true;
      _loadThread.Start();
    }

    /// <summary>
    /// The flag makes the load thread throw at its next poll. The catch in LoadThread sees the flag
    /// still set and skips ProtocolError, and the flag is cleared only after Join. Cancelled is
    /// then raised here, even when no load was running, unless Complete already fired.
    /// </summary>
    public void AbortTransfer() {
      if (_loadThread != null && _loadThread.IsAlive) {
        _abortRequest = true;
        _loadThread.Join();
        _loadThread = null;
        _abortRequest = false;
      }
      this.CompleteEvent(CompleteResultEnum.Cancelled);
    }
    #endregion

    #region Private methods

    private void LoadThread() {
      // A fresh random folder is used for extracted images, and the finally block deletes it
      // whatever the outcome.
      string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      try {
        this.ProgressEvent(-1);
        this.StatusEvent("\rStarting load\r");

        _package = new Package(_packagePath);
        FirmwareImages firmwareImages = new FirmwareImages();
        firmwareImages.AddFiles(_package.ExtractImages(directory), true);
        if (_filenames != null) {
          firmwareImages.AddFiles(_filenames, true);
        }
        // Images are sorted by enum value, so they load from DSPBoot through to FileSystem. Each
        // one is first reported with state None.
        FirmwareImage[] images = firmwareImages.Values.Where(image => image.EnableLoad).OrderBy(image => image.Type).ToArray();
        foreach (FirmwareImage image in images) {
          this.LoadStateEvent(image.Type, LoadStateEnum.None, null);
        }

        this.ARMBoot();

        if (this.TargetFormat) {
          this.StatusEvent("\rFormatting file system\r");
          this.ExpectBoot(this.SendCommand("format\r"));
        }

        // The "info" output supplies both the terminal ID and the installed image versions.
        this.ExpectBoot(this.SendCommand("info\r"));
        this.ReadTerminalID();
        Dictionary<FirmwareImage.ImageType, string> present = new Dictionary<FirmwareImage.ImageType, string>();
        foreach (Match match in _imageRegex.Matches(_response)) {
          FirmwareImage.ImageType type;
          if (Enum.TryParse(match.Groups["type"].Value, out type)) {
            // If a type is listed twice, the later version wins.
            present[type] = match.Groups["version"].Value;
          }
        }

        // The starting rate is kept so it can be restored after loading.
        int baudRate = _serialPort.BaudRate;
        if (this.MaximumBaud > baudRate) {
          this.SetBaud(this.MaximumBaud);
        }

        // A null entry means the installed version already matches, and that image is reported
        // Present without being sent. For example, images of 1000 and 3000 bytes give _totalBytes
        // 4000, so the first block shows 256*100/4000 = 6%.
        byte[][] data = new byte[images.Length][];
        for (int index = 0; index < images.Length; index++) {
          string version;
          if (!present.TryGetValue(images[index].Type, out version) || version != images[index].Version) {
            data[index] = File.ReadAllBytes(images[index].Filename);
            _totalBytes += data[index].Length;
          }
        }

        for (int index = 0; index < images.Length; index++) {
          if (data[index] == null) {
            this.LoadStateEvent(images[index].Type, LoadStateEnum.Present, images[index].Version);
          } else {
            this.LoadImage(images[index], data[index]);
          }
        }

        if (_serialPort.BaudRate != baudRate) {
          this.SetBaud(baudRate);
        }

        this.StatusEvent("\rLoad completed\r");
        this.CompleteEvent(CompleteResultEnum.Success);
      } catch (TimeoutException e) {
        this.TextEvent("\rException: " + e.Message + "\r");
        this.CompleteEvent(CompleteResultEnum.Timeout);
      } catch (Exception e) {
        this.TextEvent("\rException: " + e.Message + "\r");
        // On cancellation, Complete is left to AbortTransfer, which reports Cancelled.
        if (!_abortRequest) {
          this.CompleteEvent(CompleteResultEnum.ProtocolError);
        }
      } finally {
        if (Directory.Exists(directory)) {
          Directory.Delete(directory, true);
        }
      }
    }

    private void LoadImage(FirmwareImage image, byte[] data) {
      this.LoadStateEvent(image.Type, LoadStateEnum.Loading, image.Version);

      // For example, "load ARMBase 2.1 4000 00AB\r", where the CRC is four uppercase hex digits.
      string command = string.Format("load {0} {1} {2} {3:X4}\r", image.Type, image.Version, data.Length, _crc.ComputeChecksum(data));
      // WaitForPrompt returns UNKNOWN only once "ready" has arrived. A prompt before it means the
      // boot loader refused the load.
      if (this.SendCommand(command, "\r\nready\r\n") != CLIMode.UNKNOWN) {
        this.LoadStateEvent(image.Type, LoadStateEnum.Failed, image.Version);
        throw new LoaderException("load refused for " + image.Type);
      }

      // For example, 600 bytes go as blocks of 256, 256 and 88.
      for (int offset = 0; offset < data.Length; offset += BLOCK_SIZE) {
        if (_abortRequest) {
          throw new LoaderException("cancel request");
        }
        int count = Math.Min(BLOCK_SIZE, data.Length - offset);
        // Writes are skipped once the port is gone, but the bytes are still counted for progress.
        if (_serialPort != null && _serialPort.IsOpen) {
          _serialPort.Write(data, offset, count);
        }
        _loadedBytes += count;
        this.ProgressEvent(100 * _loadedBytes / _totalBytes);
      }

      // The response has not been cleared since the load command, so after the boot prompt returns
      // it holds "ready" and the "loaded" confirmation if the CRC matched.
      this.ExpectBoot(this.WaitForPrompt(null));
      if (!_response.Contains("\r\nloaded\r\n")) {
        this.LoadStateEvent(image.Type, LoadStateEnum.Failed, image.Version);
        throw new LoaderException("CRC error loading " + image.Type);
      }
      this.LoadStateEvent(image.Type, LoadStateEnum.Loaded, image.Version);
    }

    private void SetBaud(int baudRate) {
      this.StatusEvent("\rSwitching to " + baudRate + " baud\r");
      // The command is sent and acknowledged at the old rate, and only then does the local port
      // switch. Switching first would garble the exchange.
      this.ExpectBoot(this.SendCommand("baud " + baudRate + "\r"));
      _serialPort.BaudRate = baudRate;
    }

    // Bring the terminal to the boot loader prompt
    private void ARMBoot() {
      // Leaves each known mode by its own route, then resets and stops the reset at the boot
      // prompt. GetCLIMode never returns UNKNOWN, and ARM_BOOT needs no step.
      switch (this.GetCLIMode()) {
        case CLIMode.ARM_LUAPLUS:
          // Each Control-D is sent as a command, so it waits for the next prompt before the
          // following step.
          this.SendCommand("\x04");
          this.SendCommand("\x04");
          this.SendReset("stop reset\r");
          break;
        case CLIMode.ARM_LUA:
          this.SendCommand("\x04");
          this.SendReset("stop reset\r");
          break;
        case CLIMode.ARM_SHELL:
          this.SendReset("stop reset\r");
          break;
        case CLIMode.ARM_BASE:
          this.SendReset("reset\r");
          break;
        case CLIMode.ARM_BASEFACTORY:
          // This is Control-R, the same byte as ASCII.DC2.
          this.SendReset("\x12");
          break;
        case CLIMode.ARM_BOOTPASSWORD:
          this.SendBootPassword();
          break;
        case CLIMode.AVR_DIAG:
        case CLIMode.AVR_AT:
          // After the break and a pause, a bare CR must bring the boot prompt, or ExpectBoot
          // throws.
          this.SendBreak();
          Thread.Sleep(500);
          this.ExpectBoot(this.SendCommand("\r"));
          break;
      }
    }

    /// <summary>
    /// Sends CR, CR and then "AT", waiting 1 s each, and the first prompt or AT reply names the
    /// mode. Output ending in "..." means a reset is in progress, so it is interrupted. If none of
    /// these replies, it sends a break, STX and DC2, then waits for the reset.
    /// </summary>
    private CLIMode GetCLIMode() {
      string[] commands = new string[] { "\r", "\r", "AT\r" };
      foreach (string command in commands) {
        try {
          return this.SendCommand(command, null, 1);
        } catch (TimeoutException) {
          if (_response.EndsWith("...")) {
            this.InterruptReset();
            return CLIMode.ARM_BOOT;
          }
        }
      }

      this.SendBreak();
      Thread.Sleep(500);
      this.Send(ASCII.STX);
      Thread.Sleep(100);
      this.Send(ASCII.DC2);
      this.InterruptReset();
      return CLIMode.ARM_BOOT;
    }

    /// <summary>
    /// The buffer is cleared before sending, so the "..." and prompt checks see only output from
    /// this reset.
    /// </summary>
    private void SendReset(string command) {
      lock (this) {
        _response = string.Empty;
      }
      this.Send(command);
      this.InterruptReset();
    }

    /// <summary>
    /// Polls every 100 ms for up to TIMEOUT_SECS. While the output ends in "...", it reads the
    /// terminal ID from it and sends STX again. It returns at the boot prompt, or after a password
    /// prompt has been answered.
    /// </summary>
    private void InterruptReset() {
      DateTime startTime = DateTime.Now;
      while (DateTime.Now.Subtract(startTime).TotalSeconds < TIMEOUT_SECS) {
        if (_abortRequest) {
          throw new LoaderException("cancel request");
        }
        if (_response.EndsWith("...")) {
          this.ReadTerminalID();
          this.Send(ASCII.STX);
        }
        switch (this.CheckForPrompt()) {
          case CLIMode.ARM_BOOT:
            return;
          case CLIMode.ARM_BOOTPASSWORD:
            this.SendBootPassword();
            return;
        }
        Thread.Sleep(100);
      }
      throw new TimeoutException("timeout waiting for reset");
    }

    /// <summary>
    /// Passwords are tried in order: the per-terminal one, those from the package, then
    /// BootPassword. The boot prompt ends the search, another password prompt moves to the next
    /// password, and any other reply throws. _package must already exist, which LoadThread ensures
    /// before calling ARMBoot.
    /// </summary>
    private void SendBootPassword() {
      List<string> passwords = new List<string>();
      string protectedPassword = Package.GetProtectedBootPassword(_terminalID);
      if (protectedPassword != null) {
        passwords.Add(protectedPassword);
      }
      passwords.AddRange(_package.BootPasswords);
      if (!string.IsNullOrEmpty(this.BootPassword)) {
        passwords.Add(this.BootPassword);
      }

      foreach (string password in passwords) {
        CLIMode cliMode = this.SendCommand(password + "\r");
        if (cliMode == CLIMode.ARM_BOOT) {
          return;
        }
        if (cliMode != CLIMode.ARM_BOOTPASSWORD) {
          throw new LoaderException("unexpected response after sending boot password");
        }
      }
      throw new LoaderException("boot password required");
    }

    /// <summary>
    /// TerminalID is raised only when the ID changes, so repeated reset banners report it once.
    /// </summary>
    private void ReadTerminalID() {
      Match match = _terminalIDRegex.Match(_response);
      if (match.Success && match.Groups["id"].Value != _terminalID) {
        _terminalID = match.Groups["id"].Value;
        if (this.TerminalID != null) {
          this.TerminalID(_terminalID);
        }
      }
    }

    private void ExpectBoot(CLIMode cliMode) {
      if (cliMode != CLIMode.ARM_BOOT) {
        throw new LoaderException("unexpected response from boot loader");
      }
    }

    /// <summary>
    /// Anything received before the clear is dropped, so only the reply to this command is judged.
    /// </summary>
    private CLIMode SendCommand(string command, string reply = null, int timeoutSecs = TIMEOUT_SECS) {
      lock (this) {
        _response = string.Empty;
      }
      this.Send(command);
      return this.WaitForPrompt(reply, timeoutSecs);
    }

    // Wait for a prompt, or for the reply given (then UNKNOWN)
    private CLIMode WaitForPrompt(string reply, int timeoutSecs = TIMEOUT_SECS) {
      DateTime startTime = DateTime.Now;
      for (; ; ) {
        if (_abortRequest) {
          throw new LoaderException("cancel request");
        }
        CLIMode cliMode = this.CheckForPrompt();
        if (cliMode != CLIMode.UNKNOWN || (reply != null && _response.Contains(reply))) {
          return cliMode;
        }
        if (DateTime.Now.Subtract(startTime).TotalSeconds > timeoutSecs) {
          throw new TimeoutException("timeout waiting for " + (reply == null ? "prompt" : reply.Trim()));
        }
        Thread.Sleep(50);
      }
    }

    private void ProgressEvent(int percent) {
      if (this.Progress != null) {
        this.Progress(percent);
      }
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

    private void LoadStateEvent(FirmwareImage.ImageType type, LoadStateEnum loadState, string version) {
      if (this.LoadState != null) {
        this.LoadState((LoadTypeEnum)type, loadState, version);
      }
    }

    /// <summary>
    /// Only the first result is reported. For example, AbortTransfer after a successful load raises
    /// nothing.
    /// </summary>
    private void CompleteEvent(CompleteResultEnum result) {
      if (!_completed) {
        _completed = true;
        if (this.Complete != null) {
          this.Complete(result);
        }
      }
    }

    /// <summary>
    /// Runs on the port's event thread and reads byte by byte. Each byte becomes the char of the
    /// same value, so the text stays one char per byte.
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
    /// For example, a response ending "\r\nboot# " gives ARM_BOOT. Failing every prompt, an
    /// AT-style reply gives AVR_AT, and otherwise UNKNOWN is returned.
    /// </summary>
    private CLIMode CheckForPrompt() {
      for (int index = 0; index < _prompts.Length; index++) {
        if (_response.EndsWith("\r\n" + _prompts[index])) {
          return _promptModes[index];
        }
      }
      return _atRegex.IsMatch(_response) ? CLIMode.AVR_AT : CLIMode.UNKNOWN;
    }

    private void Send(string text) {
      if (_serialPort != null && _serialPort.IsOpen) {
        _serialPort.Write(text);
      }
    }

    private void Send(byte b) {
      if (_serialPort != null && _serialPort.IsOpen) {
        _serialPort.Write(new byte[] { b }, 0, 1);
      }
    }

    /// <summary>
    /// Holds the line in break for 500 ms.
    /// </summary>
    private void SendBreak() {
      if (_serialPort != null && _serialPort.IsOpen) {
        _serialPort.BreakState = true;
        Thread.Sleep(500);
        _serialPort.BreakState = false;
      }
    }

    /// <summary>
    /// Unhooks the handler and clears the port reference under the same lock DataReceived holds. It
    /// leaves the port open, so the caller still owns and closes it.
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
