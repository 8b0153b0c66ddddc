/*
 * Drives a serial-connected terminal through a verification run on a background thread. It first
 * finds which command prompt the device is showing and moves it into the AT command interface.
 * There it reads the mobile ID and version numbers, then polls satellite and GPS event data and,
 * optionally, GPRS status from the base prompt, until each enabled check passes or the time limit
 * runs out. Incoming bytes arrive only through the serial DataReceived handler, which appends them
 * to one shared response string; each command clears that string under a lock and then polls its
 * ending for a known prompt. Results go out through events, and AbortVerify sets a flag that the
 * longer wait loops check.
 */
using System;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Ports;
using EllaNex.Common;

namespace EllaNex.SerialLoader
{
  /// <summary>
  /// Owns no thread until StartVerify is called; the serial port is supplied by the caller, and
  /// Dispose only detaches from it.
  /// </summary>
  public class Verifier
  {
    /// <summary>
    /// Prompt kinds that CheckForPrompt can recognise from the tail of the received text; UNKNOWN
    /// means no known ending has arrived yet.
    /// </summary>
    private enum CLIMode
    {
      UNKNOWN = 0,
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
      AVR_SPPASSWORD
    }
    /// <summary>
    /// Sent on its own to make the device print its current prompt.
    /// </summary>
    private const byte CR = 13;

    public delegate void MobileIDDelegate(string id);
    public delegate void ModemVersionsDelegate(int firmwareMajor, int firmwareMinor, int hardwareMajor, int hardwareMinor, int protocol);
    public delegate void VerifyStateDelegate(VerifyTypeEnum verifyType, VerifyStateEnum verifyState);
    public enum VerifyTypeEnum
    {
      IDPRegistration,
      IDPSignalStrength,
      GPSFix,
      GPSSatellites,
      GPRS1Registration,
      GPRS1SignalStrength,
      GPRS2Registration,
      GPRS2SignalStrength
    }
    /// <summary>
    /// An enabled check goes Pending in StartVerify, Verifying when its phase starts, then
    /// Completed or Failed; checks that are not enabled never raise events.
    /// </summary>
    public enum VerifyStateEnum
    {
      Pending,
      Verifying,
      Completed,
      Failed
    }

    public delegate void TextDelegate(string text);
    public delegate void CompleteDelegate(Loader.CompleteResultEnum completeResult);
    public event MobileIDDelegate MobileID;
    public event ModemVersionsDelegate ModemVersions;
    public event VerifyStateDelegate VerifyState;
    public event TextDelegate Text;
    public event CompleteDelegate Complete;

    private SerialPort _serialPort;
    /// <summary>
    /// Polling loops measure this against _startTime, so it bounds the whole run, while SendCommand
    /// applies it to each single command.
    /// </summary>
    public int VerifyLimitSeconds { get; set; }
    public bool VerifySatelliteRegistration { get; set; }
    /// <summary>
    /// Negative disables the check. When enabled, event field 16 is divided by 100 and must be
    /// strictly greater, so 4500 becomes 45.0 and passes a level of 44.5 but not 45.
    /// </summary>
    public double VerifySatelliteSignalLevel { get; set; }
    public bool VerifyGpsFix { get; set; }
    /// <summary>
    /// Negative disables the check; otherwise the satellite count reported in class-4 event field 6
    /// must be at least this value.
    /// </summary>
    public int VerifyGpsCount { get; set; }
    public bool VerifyGprs1Registration { get; set; }
    public bool VerifyGprs1Signal { get; set; }
    /// <summary>
    /// The parsed RSSI must be strictly greater than this value; equal does not pass.
    /// </summary>
    public int VerifyGprs1SignalLevel { get; set; }
    /// <summary>
    /// Sent to the device only when not null or empty.
    /// </summary>
    public string VerifyGprs1Apn  { get; set; }
    public bool VerifyGprs2Registration { get; set; }
    public bool VerifyGprs2Signal { get; set; }
    public int VerifyGprs2SignalLevel { get; set; }
    public string VerifyGprs2Apn { get; set; }
    /// <summary>
    /// Used by InterruptReset only when a boot password prompt appears, after the protected
    /// password and the package passwords have been tried.
    /// </summary>
    public string BootPassword { get; set; }
    public string PackagePath { get; set; }
    public string TerminalID { get; set; }
    /// <summary>
    /// Computes the checksum that SendATCommand appends when the AT interface is in CRC mode.
    /// </summary>
    private Crc16 _crc = new Crc16(InitialCrcValue.NonZero1);

    /// <summary>
    /// Matches a reply ending in OK or ERROR followed by a star and four hex digits; that suffix is
    /// what distinguishes the CRC AT mode from the plain one.
    /// </summary>
    private Regex _okRegex = new Regex("\r\nOK\r\n\\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");
    private Regex _errorRegex = new Regex("\r\nERROR\r\n\\*[0-9A-F][0-9A-F][0-9A-F][0-9A-F]\r\n$");
    /// <summary>
    /// Data captures everything after the seventh field up to the line end; GetEventData splits it
    /// on commas.
    /// </summary>
    private Regex _evntRegex = new Regex("\\r\\n%EVNT: (?<DataCount>\\d+),(?<Signed>\\d+),(?<MTID>\\d+),(?<TimeStamp>\\d+),(?<Class>\\d+),(?<SubClass>\\d+),(?<Priority>[0-4]),(?<Data>.*)\\r\\n");
    private Regex _gprsSignalRegex = new Regex(@"Signal: RSSI=(?<RSSI>\d+)");

    /// <summary>
    /// Held so that Dispose can remove exactly the delegate the constructor added.
    /// </summary>
    private SerialDataReceivedEventHandler _serialDataReceivedEventHandler;

    /// <summary>
    /// Set once at thread start; both polling phases count against it, so time spent in satellite
    /// checks reduces what is left for GPRS.
    /// </summary>
    private DateTime _startTime;

    /// <summary>
    /// Written by DataReceived on the serial thread and cleared under lock(this); the polling code
    /// reads it without the lock.
    /// </summary>
    string _response;

    /// <summary>
    /// Subscribes to incoming data at once, so text is captured even before StartVerify. The -1
    /// defaults leave the signal-level and GPS-count checks disabled.
    /// </summary>
    public Verifier(SerialPort serialPort)
    {
      _serialPort = serialPort;

      _serialDataReceivedEventHandler = new SerialDataReceivedEventHandler(DataReceived);
      _serialPort.DataReceived += _serialDataReceivedEventHandler;

      VerifyLimitSeconds = 300;
      VerifySatelliteSignalLevel = -1;
      VerifyGpsCount = -1;
    }

    private Thread _verifyThread;
    /// <summary>
    /// Checked by InterruptReset, SendCommand and both polling loops, each of which throws a
    /// "Stopped" VerifierException when it is set.
    /// </summary>
    private bool _abortRequest;

    /// <summary>
    /// Raises Pending for every enabled check before the thread starts, so listeners know the full
    /// set up front.
    /// </summary>
    public void StartVerify()
    {
      if (VerifySatelliteRegistration) VerifyStateEvent(VerifyTypeEnum.IDPRegistration, VerifyStateEnum.Pending);
      if (VerifySatelliteSignalLevel >= 0) VerifyStateEvent(VerifyTypeEnum.IDPSignalStrength, VerifyStateEnum.Pending);
      if (VerifyGpsFix) VerifyStateEvent(VerifyTypeEnum.GPSFix, VerifyStateEnum.Pending);
      if (VerifyGpsCount >= 0) VerifyStateEvent(VerifyTypeEnum.GPSSatellites, VerifyStateEnum.Pending);
      if (VerifyGprs1Registration) VerifyStateEvent(VerifyTypeEnum.GPRS1Registration, VerifyStateEnum.Pending);
      if (VerifyGprs1Signal) VerifyStateEvent(VerifyTypeEnum.GPRS1SignalStrength, VerifyStateEnum.Pending);
      if (VerifyGprs2Registration) VerifyStateEvent(VerifyTypeEnum.GPRS2Registration, VerifyStateEnum.Pending);
      if (VerifyGprs2Signal) VerifyStateEvent(VerifyTypeEnum.GPRS2SignalStrength, VerifyStateEnum.Pending);

      _verifyThread = new Thread(new ThreadStart(VerifyThread));
      _verifyThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
      _verifyThread.Name = "Verify";

      // A background thread does not keep the process alive if the application exits mid-run.
      _verifyThread.IsBackground = true;

      _verifyThread.Start();
    }

    /// <summary>
    /// Join blocks until the thread leaves, usually through a "Stopped" exception; the thread's
    /// catch block sees the flag still set and so raises no ProtocolError. Cancelled is raised here
    /// whether or not a thread was running.
    /// </summary>
    public void AbortVerify()
    {
      if (_verifyThread != null && _verifyThread.IsAlive)
      {
        _abortRequest = true;
        _verifyThread.Join();
        _verifyThread = null;
        _abortRequest = false;
      }
      SendComplete(Loader.CompleteResultEnum.Cancelled);
    }

    private void VerifyThread()
    {
      // Tells the catch block whether it should try to leave passthru and return to the boot
      // prompt.
      bool passthru = false;

      try
      {
        _startTime = DateTime.Now;

        Thread.Sleep(500);

        bool crc; 
        // After this call the flag is set true whatever PassThruToAT reported, so any later
        // exception leads to an ExitPassthru attempt.
        PassThruToAT(out passthru, out crc);
        passthru = true;

        // SendCommand cleared _response before sending, so the regex below sees only this
        // command's reply.
        SendATCommand("AT+GSN", crc);

        // When nothing matches, no MobileID event is raised and the run continues.
        Match match = Regex.Match(_response, @"\+GSN: (?<id>[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]SKY[0-9A-F][0-9A-F][0-9A-F][0-9A-F])");
        if (match.Success)
        {
          string id = match.Result("${id}");
          if (MobileID != null) MobileID(id);
        }

        SendATCommand("AT+GMR", crc);

        // For example, "+GMR: 3.1,2.0,5" yields firmware 3.1, hardware 2.0 and protocol 5.
        match = Regex.Match(_response, @"\+GMR: (?<firmwareMajor>\d+)\.(?<firmwareMinor>\d+),(?<hardwareMajor>\d+)\.(?<hardwareMinor>\d+),(?<protocol>\d+)");
        if (match.Success)
        {
          int firmwareMajor = int.Parse(match.Result("${firmwareMajor}"));
          int firmwareMinor = int.Parse(match.Result("${firmwareMinor}"));
          int hardwareMajor = int.Parse(match.Result("${hardwareMajor}"));
          int hardwareMinor = int.Parse(match.Result("${hardwareMinor}"));
          int protocol = int.Parse(match.Result("${protocol}"));
          if (ModemVersions != null) ModemVersions(firmwareMajor, firmwareMinor, hardwareMajor, hardwareMinor, protocol);
        }

        // After this command the device must show a diagnostic prompt; "reset" is sent without
        // waiting, and VerifyAT then waits for the AT banner to return and detects the CRC mode
        // afresh.
        SendATCommand("AT%EXIT=3", crc);

        Thread.Sleep(500);

        if (CheckForPrompt() != CLIMode.AVR_DIAG) throw new VerifierException("Timeout waiting for command prompt");

        SendCommand("reset\r", false);

        VerifyAT(out crc);

        bool satelliteVerify = PerformSatelliteVerification(crc);

        // Failing to leave passthru is tolerated only when no GPRS check is enabled, because the
        // GPRS phase needs the boot prompt to start the base prompt.
        bool exitPassthru = true;
        try
        {
          ExitPassthru();
        }
        catch (VerifierException e)
        {
          exitPassthru = false;
          if (VerifyGprs1Registration || VerifyGprs1Signal || VerifyGprs2Registration || VerifyGprs2Signal) throw e;
        }

        // A satellite or GPS failure is reported as Timeout only after passthru has been left, so
        // the device is back at its boot prompt.
        if (!satelliteVerify)
        {
          SendComplete(Loader.CompleteResultEnum.Timeout);
          return;
        }

        if (exitPassthru)
        {
          // The base prompt "# " must appear before the GPRS commands can be used.
          if (SendCommand("start nolua\r", true) != CLIMode.ARM_BASE) throw new VerifierException("Timeout waiting for command prompt");

          if (VerifyGprs1Registration || VerifyGprs1Signal || VerifyGprs2Registration || VerifyGprs2Signal)
          {
            if (!PerformGprsVerification())
            {
              SendComplete(Loader.CompleteResultEnum.Timeout);
              return;
            }
          }
        }

        SendComplete(Loader.CompleteResultEnum.Success);
      }
      catch (Exception x)
      {
        SendTextUpdate("\rException: " + x.Message + "\r");
        // Captured before the flag is cleared below, so an abort still suppresses the
        // ProtocolError result.
        bool requestedStop = _abortRequest;
        if (passthru)
        {
          _abortRequest = false;
          try
          {
            // A best-effort return to the boot prompt; any failure here is swallowed so that the
            // original exception message is the one reported.
            ExitPassthru();
          }
          catch (Exception) {}
        }
        if (!requestedStop) SendComplete(Loader.CompleteResultEnum.ProtocolError);
      }
    }

    private void VerifyStateEvent(VerifyTypeEnum verifyType, VerifyStateEnum verifyState)
    {
      if (VerifyState != null) VerifyState(verifyType, verifyState);
    }

    private void SendTextUpdate(string text)
    {
      if (Text != null) Text(text);
    }

    private void SendComplete(Loader.CompleteResultEnum completeResult)
    {
      if (Complete != null) Complete(completeResult);
    }

    /// <summary>
    /// For example, "AT+GSN" becomes "AT+GSN*" followed by four uppercase hex digits of the CRC
    /// over the command's ASCII bytes; CR is then appended and the call waits for a prompt.
    /// </summary>
    private void SendATCommand(string command, bool crc)
    {
      if (crc) command = string.Format("{0}*{1:X4}", command, _crc.ComputeChecksum(Encoding.ASCII.GetBytes(command)));
      SendCommand(command + "\r", true);
    }

    /// <summary>
    /// ARM prompts are stopped or reset into the boot prompt, longer from lua or shell (15 s) than
    /// from base (5 s), and then switched to passthru. AVR and DSP prompts only need to reach the
    /// AT side. Any other mode, such as a password prompt, throws.
    /// </summary>
    private void PassThruToAT(out bool passthru, out bool crc)
    {
      switch (GetCLIMode(true))
      {
        case CLIMode.ARM_LUAPLUS:
          // Control-D is sent to leave the lua prompt, twice from lua+ and once with CR from lua.
          SendCommand("\u0004", true);
          SendCommand("\u0004", true);
          SendCommand("stop reset\r", false);
          InterruptReset(15, CLIMode.ARM_BOOT);
          PassThruATNoReset(out crc);
          passthru = true;
          break;
        case CLIMode.ARM_LUA:
          SendCommand("\u0004\r", true);
          SendCommand("stop reset\r", false);
          InterruptReset(15, CLIMode.ARM_BOOT);
          PassThruATNoReset(out crc);
          passthru = true;
          break;
        case CLIMode.ARM_SHELL:
          SendCommand("stop reset\r", false);
          InterruptReset(15, CLIMode.ARM_BOOT);
          PassThruATNoReset(out crc);
          passthru = true;
          break;
        case CLIMode.ARM_BASE:
          SendCommand("reset\r", false);
          InterruptReset(5, CLIMode.ARM_BOOT);
          PassThruATNoReset(out crc);
          passthru = true;
          break;
        case CLIMode.ARM_BOOT:
          PassThruATNoReset(out crc);
          passthru = true;
          break;
        case CLIMode.AVR_BOOT:
          SendCommand("s", false);
          VerifyAT(out crc);
          passthru = false;
          break;
        case CLIMode.AVR_DIAG:
          SendCommand("exit\r", false);
          VerifyAT(out crc);
          passthru = false;
          break;
        case CLIMode.AVR_AT:
          crc = false;
          passthru = false;
          break;
        case CLIMode.AVR_ATCRC:
          crc = true;
          passthru = false;
          break;
        case CLIMode.DSP_BOOT:
          SendCommand("e", true);
          SendCommand("s", false);
          VerifyAT(out crc);
          passthru = false;
          break;
        default:
          throw new VerifierException("Command mode not recognized");
      }
    }

    /// <summary>
    /// Waits up to 10 seconds for the received text to end with the AT interface banner, then
    /// probes plain versus CRC replies. This loop does not check the abort flag.
    /// </summary>
    private void VerifyAT(out bool crc)
    {
      DateTime startTime = DateTime.Now;
      while (DateTime.Now.Subtract(startTime).TotalSeconds < 10)
      {
        if (_response.EndsWith("AT Command I/F\r\n"))
        {
          switch (GetCLIModeAT())
          {
            case CLIMode.AVR_AT:
              crc = false;
              return;
            case CLIMode.AVR_ATCRC:
              crc = true;
              return;
            default:
              throw new VerifierException("Timeout waiting for AT interface");
          }
        }
        Thread.Sleep(100);
      }
      throw new VerifierException("Timeout waiting for passthru");
    }

    /// <summary>
    /// Sends up to six CRs one second apart and returns the first recognised prompt.
    /// </summary>
    private CLIMode GetCLIModeAfterCR()
    {
      lock (this) _response = string.Empty;
      for (int i = 0; i <= 5; ++i)
      {
        Send(CR);
        Thread.Sleep(1000);
        CLIMode mode = CheckForPrompt();
        if (mode != CLIMode.UNKNOWN) return mode;
      }
      throw new VerifierException("Timeout waiting for prompt");
    }

    /// <summary>
    /// Makes six probes one second apart. With assumeAT the start is rotated (j = i+4, wrapped past
    /// 5), giving the order 4,5,0,1,2,3, so the AT forms are tried first. Step 2 sends nothing and
    /// only waits. If nothing is recognised, a break, Control-B and Control-R force a reset, and
    /// the method waits up to 10 seconds for the boot prompt.
    /// </summary>
    private CLIMode GetCLIMode(bool assumeAT = false)
    {
      lock (this) _response = string.Empty;
      for (int i = 0; i < 6; ++i)
      {
        int j = i;
        if (assumeAT)
        {
          j += 4;
          if (j > 5) j -= 6;
        }
        switch (j)
        {
          case 0:
            Send(CR);
            break;
          case 1:
            Send(CR);
            break;
          case 3:
            Send("");
            Thread.Sleep(2000);
            break;
          case 4:
            Send("AT\r");
            break;
          case 5:
            Send("AT*3983\r");
            break;
        }
        Thread.Sleep(1000);
        CLIMode mode = CheckForPrompt();
        if (mode != CLIMode.UNKNOWN) return mode;
      }

      SendBreak();
      Thread.Sleep(500);
      Send(ASCII.STX); // ^B (Control-B)      
      Thread.Sleep(100);
      Send(ASCII.DC2); // ^R (Control-R)      
      InterruptReset(10, CLIMode.ARM_BOOT);
      return CLIMode.ARM_BOOT;
    }

    /// <summary>
    /// Tries the plain AT command first, then the suffixed form; which reply shape ends the text
    /// decides between AVR_AT and AVR_ATCRC.
    /// </summary>
    private CLIMode GetCLIModeAT()
    {
      lock (this) _response = string.Empty;
      for (int i = 0; i <= 1; ++i)
      {
        switch (i)
        {
          case 0:
            Send("AT\r");
            break;
          case 1:
            Send("AT*3983\r");
            break;
        }
        Thread.Sleep(1000);
        CLIMode mode = CheckForPrompt();
        if (mode != CLIMode.UNKNOWN) return mode;
      }
      throw new VerifierException("Timeout waiting for prompt");
    }

    /// <summary>
    /// Only the end of _response is tested, so the prompt must be the last thing received. For
    /// example, "\r\nOK\r\n*ABCD\r\n" gives AVR_ATCRC while "\r\nOK\r\n" gives AVR_AT. Several
    /// different prompts all map to AVR_DIAG.
    /// </summary>
    private CLIMode CheckForPrompt()
    {
      if (_response.EndsWith("\r\nlua+ ")) return CLIMode.ARM_LUAPLUS;
      if (_response.EndsWith("\r\nlua> ")) return CLIMode.ARM_LUA;
      if (_response.EndsWith("\r\nshell> ")) return CLIMode.ARM_SHELL;
      if (_response.EndsWith("\r\nshell:1> ")) return CLIMode.ARM_SHELL;
      if (_response.EndsWith("\r\nshell:2> ")) return CLIMode.ARM_SHELL;
      if (_response.EndsWith("\r\n# ")) return CLIMode.ARM_BASE;
      if (_response.EndsWith("\r\n\0# ")) return CLIMode.ARM_BASE;
      if (_response.EndsWith("\r\nfactory# ")) return CLIMode.ARM_BASEFACTORY;
      if (_response.EndsWith("\r\nboot# ")) return CLIMode.ARM_BOOT;
      if (_response.EndsWith("\r\nuC boot> ")) return CLIMode.AVR_BOOT;
      if (_response.EndsWith("\r\npassword: ")) return CLIMode.ARM_BOOTPASSWORD;
      if (_response.EndsWith("\r\nDSP boot> ")) return CLIMode.DSP_BOOT;
      if (_response.EndsWith("\r\nuC diag> ")) return CLIMode.AVR_DIAG;
      if (_response.EndsWith("\r\nuC sp> ")) return CLIMode.AVR_DIAG;
      if (_response.EndsWith("\r\nuC SP> ")) return CLIMode.AVR_DIAG;
      if (_response.EndsWith("\r\nPassword> ")) return CLIMode.AVR_SPPASSWORD;
      if (_response.EndsWith("\r\n> ")) return CLIMode.AVR_DIAG;
      if (_response.EndsWith("\r\nuC fact> ")) return CLIMode.AVR_DIAG;
      if (_response.EndsWith("\r\nuCFact> ")) return CLIMode.AVR_DIAG;
      if (_okRegex.IsMatch(_response)) return CLIMode.AVR_ATCRC;
      if (_response.EndsWith("\r\nOK\r\n")) return CLIMode.AVR_AT;
      if (_errorRegex.IsMatch(_response)) return CLIMode.AVR_ATCRC;
      if (_response.EndsWith("\r\nERROR\r\n")) return CLIMode.AVR_AT;
      return CLIMode.UNKNOWN;
    }

    /// <summary>
    /// Sleeps in 100 ms steps for the given seconds, throwing "Stopped" as soon as the abort flag
    /// is seen.
    /// </summary>
    private void Wait(int timeoutSecs)
    {
      DateTime startTime = DateTime.Now;
      while (DateTime.Now.Subtract(startTime).TotalSeconds < timeoutSecs)
      {
        if (_abortRequest) throw new VerifierException("Stopped");
        Thread.Sleep(100);
      }
    }

    /// <summary>
    /// Disabled checks start out satisfied. Every pass polls class-3 and class-4 events until all
    /// four checks hold or the run limit passes: bit 0 of class-3 field 19 marks registration, and
    /// class-4 field 0 at 2 or more marks a GPS fix. The finally block marks every unmet check
    /// Failed, even when an exception ends the loop.
    /// </summary>
    private bool PerformSatelliteVerification(bool crc)
    {
      bool satelliteRegistered = !VerifySatelliteRegistration;
      bool satelliteSignalLevel = VerifySatelliteSignalLevel < 0;
      bool gpsFix = !VerifyGpsFix;
      bool gpsCount = VerifyGpsCount < 0;

      if (VerifySatelliteRegistration) VerifyStateEvent(VerifyTypeEnum.IDPRegistration, VerifyStateEnum.Verifying);
      if (VerifySatelliteSignalLevel >= 0) VerifyStateEvent(VerifyTypeEnum.IDPSignalStrength, VerifyStateEnum.Verifying);
      if (VerifyGpsFix) VerifyStateEvent(VerifyTypeEnum.GPSFix, VerifyStateEnum.Verifying);
      if (VerifyGpsCount >= 0) VerifyStateEvent(VerifyTypeEnum.GPSSatellites, VerifyStateEnum.Verifying);

      try
      {
        while (DateTime.Now.Subtract(_startTime).TotalSeconds < VerifyLimitSeconds)
        {
          if (!satelliteRegistered || !satelliteSignalLevel)
          {
            int[] eventData = GetEventData(3, 1, crc);
            // The length guards keep the fixed field indexes (19, 16 and 6) in range when a reply
            // has fewer values.
            if (eventData != null && eventData.Length > 19)
            {
              if (!satelliteRegistered && (eventData[19] & 0x01) != 0)
              {
                satelliteRegistered = true;
                VerifyStateEvent(VerifyTypeEnum.IDPRegistration, VerifyStateEnum.Completed);
              }
              if (!satelliteSignalLevel && (eventData[16] / 100.0) > VerifySatelliteSignalLevel)
              {
                satelliteSignalLevel = true;
                VerifyStateEvent(VerifyTypeEnum.IDPSignalStrength, VerifyStateEnum.Completed);
              }
            }
          }

          if (!gpsFix || !gpsCount)
          {
            int[] eventData = GetEventData(4, 1, crc);
            if (eventData != null && eventData.Length > 6)
            {
              if (!gpsFix && eventData[0] >= 2)
              {
                gpsFix = true;
                VerifyStateEvent(VerifyTypeEnum.GPSFix, VerifyStateEnum.Completed);
              }
              if (!gpsCount && eventData[6] >= VerifyGpsCount)
              {
                gpsCount = true;
                VerifyStateEvent(VerifyTypeEnum.GPSSatellites, VerifyStateEnum.Completed);
              }
            }
          }

          if (satelliteRegistered && satelliteSignalLevel && gpsFix && gpsCount) break;

          // Five one-second sleeps space the polls about five seconds apart while still noticing
          // an abort within about a second.
          for (int i = 0; i < 5; ++i)
          {
            if (_abortRequest) throw new VerifierException("Stopped");
            Thread.Sleep(1000);
          }
        }
      }
      finally
      {
        if (!satelliteRegistered) VerifyStateEvent(VerifyTypeEnum.IDPRegistration, VerifyStateEnum.Failed);
        if (!gpsFix) VerifyStateEvent(VerifyTypeEnum.GPSFix, VerifyStateEnum.Failed);
        if (!satelliteSignalLevel) VerifyStateEvent(VerifyTypeEnum.IDPSignalStrength, VerifyStateEnum.Failed);
        if (!gpsCount) VerifyStateEvent(VerifyTypeEnum.GPSSatellites, VerifyStateEnum.Failed);
      }

      return satelliteRegistered && satelliteSignalLevel && gpsFix && gpsCount;
    }

    /// <summary>
    /// If the base prompt answers "gprs" with "Unknown command", the GPRS phase counts as passed
    /// and its enabled checks raise no further state events. Slot 2 is tried only after slot 1
    /// succeeds.
    /// </summary>
    private bool PerformGprsVerification()
    {
      SendCommand("gprs\r", true);
      if (_response.Contains("Unknown command")) return true;

      if (!PerformGprsVerification(1, VerifyGprs1Registration, VerifyGprs1Signal, VerifyGprs1SignalLevel, VerifyGprs1Apn)) return false;
      if (!PerformGprsVerification(2, VerifyGprs2Registration, VerifyGprs2Signal, VerifyGprs2SignalLevel, VerifyGprs2Apn)) return false;

      return true;
    }

    /// <summary>
    /// Does nothing for a slot with neither check enabled. Otherwise it selects the SIM slot, sets
    /// the APN if one is given, powers GPRS on, and polls "gprs" output about every five seconds
    /// until both checks hold or the run limit passes.
    /// </summary>
    private bool PerformGprsVerification(int slot, bool registration, bool signal, int signalLevel, string apn)
    {
      if (!registration && !signal) return true;

      SendCommand(string.Format("gprs simslot {0}\r", slot), true);
      if (!string.IsNullOrEmpty(apn)) SendCommand(string.Format("gprs apn {0}\r", apn), true);
      SendCommand("gprs power on\r", true);

      bool gprsRegistration = !registration;
      bool gprsSignal = !signal;

      if (registration) VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1Registration : VerifyTypeEnum.GPRS2Registration, VerifyStateEnum.Verifying);
      if (signal) VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1SignalStrength : VerifyTypeEnum.GPRS2SignalStrength, VerifyStateEnum.Verifying);

      try
      {
        while (DateTime.Now.Subtract(_startTime).TotalSeconds < VerifyLimitSeconds)
        {
          SendCommand("gprs\r", true);

          if (!gprsRegistration && _response.Contains("Network: REGISTERED"))
          {
            gprsRegistration = true;
            VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1Registration : VerifyTypeEnum.GPRS2Registration, VerifyStateEnum.Completed);
          }

          Match match = _gprsSignalRegex.Match(_response);
          if (match.Success)
          {
            int rssi = 0;
            // For example, "Signal: RSSI=20" with a level of 15 passes; an RSSI of 15 would not.
            if (!gprsSignal && int.TryParse(match.Result("${RSSI}"), out rssi) && rssi > signalLevel)
            {
              gprsSignal = true;
              VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1SignalStrength : VerifyTypeEnum.GPRS2SignalStrength, VerifyStateEnum.Completed);
            }
          }

          if (gprsRegistration && gprsSignal) break;

          for (int i = 0; i < 5; ++i)
          {
            if (_abortRequest) throw new VerifierException("Stopped");
            Thread.Sleep(1000);
          }
        }
      }
      finally
      {
        // Power-off is sent without waiting for a prompt, then a short pause is taken before any
        // unmet check is marked Failed; this runs on success, timeout and exceptions alike.
        SendCommand("gprs power off\r", false);
        Thread.Sleep(250);

        if (!gprsRegistration) VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1Registration : VerifyTypeEnum.GPRS2Registration, VerifyStateEnum.Failed);
        if (!gprsSignal) VerifyStateEvent(slot == 1 ? VerifyTypeEnum.GPRS1SignalStrength : VerifyTypeEnum.GPRS2SignalStrength, VerifyStateEnum.Failed);
      }

      return gprsRegistration && gprsSignal;
    }

    /// <summary>
    /// For example, data "1,0,45" becomes [1, 0, 45]. A value that fails to parse becomes 0,
    /// because TryParse writes 0 to its out argument. The method returns null when no %EVNT line is
    /// found.
    /// </summary>
    private int[] GetEventData(int classIndex, int subClassIndex, bool crc)
    {
      SendATCommand(string.Format("AT%EVNT={0},{1}", classIndex, subClassIndex), crc);
      Match match = _evntRegex.Match(_response);
      if (match.Success)
      {
        string data = match.Result("${Data}");
        string[] values = data.Split(',');
        int[] temp = new int[values.Length];
        for (int i = 0; i < values.Length; ++i) int.TryParse(values[i], out temp[i]);
        return temp;
      }
      return null;
    }

    /// <summary>
    /// Until the timeout it loops: output ending in "..." is answered with Control-B and the loop
    /// repeats, and reaching the target prompt returns. At a password prompt it tries the protected
    /// password for TerminalID; if there is none, it tries the package's passwords in order, or
    /// otherwise BootPassword. It throws if none of these reaches the boot prompt.
    /// </summary>
    private void InterruptReset(int timeoutSecs, CLIMode mode)
    {
      DateTime startTime = DateTime.Now;
      while (DateTime.Now.Subtract(startTime).TotalSeconds < timeoutSecs)
      {
        if (_abortRequest) throw new VerifierException("Stopped");

        if (_response.EndsWith("..."))
        {
          SendCtrlB();
          Thread.Sleep(100);
          continue;
        }

        CLIMode currentMode = CheckForPrompt();
        if (currentMode == mode) return;
        if (currentMode == CLIMode.ARM_BOOTPASSWORD)
        {
          string password = Package.GetProtectedBootPassword(TerminalID);
          if (password != null)
          {
            if (SendCommand(password + "\r", true) == CLIMode.ARM_BOOT) return;
          }
          else
          {
            if (PackagePath != null)
            {
              Package package = new Package(PackagePath);
              if (package.BootPasswords != null)
              {
                foreach (string bootPassword in package.BootPasswords)
                {
                  currentMode = SendCommand(bootPassword + "\r", true);
                  if (currentMode == CLIMode.ARM_BOOT) return;
                  // Any reply other than the boot prompt or another password prompt stops the
                  // attempts at once.
                  if (currentMode != CLIMode.ARM_BOOTPASSWORD) throw new VerifierException("unexpected response after sending boot password");
                }
              }
            }
            else
            {
              if (!string.IsNullOrEmpty(BootPassword) && SendCommand(BootPassword + "\r", true) == CLIMode.ARM_BOOT) return;
            }          
          }

          throw new VerifierException("boot password required");
        }

        Thread.Sleep(100);
      }
      throw new VerifierException("Timeout waiting for reset");
    }

    /// <summary>
    /// Sends the command without waiting, then gives the device up to 10 seconds to show the uC
    /// boot prompt.
    /// </summary>
    private void PassThruReset()
    {
      SendCommand("passthru reset\r", false);
      Thread.Sleep(100);
      InterruptReset(10, CLIMode.AVR_BOOT);
    }

    /// <summary>
    /// The pauses total 1.1 seconds, giving the device time to switch to passthru before the AT
    /// probes begin.
    /// </summary>
    private void PassThruATNoReset(out bool crc)
    {
      SendCommand("passthru\r", false);
      Thread.Sleep(100);

      Thread.Sleep(1000);

      CLIMode mode = GetCLIModeAT();
      switch (mode)
      {
        case CLIMode.AVR_AT:
          crc = false;
          break;
        case CLIMode.AVR_ATCRC:
          crc = true;
          break;
        default:
          throw new VerifierException("Timeout waiting for AT interface");
      }
    }

    /// <summary>
    /// Holds a break for 500 ms, pauses, then sends CRs until a prompt appears; any prompt other
    /// than the boot prompt is an error.
    /// </summary>
    private void ExitPassthru()
    {
      SendBreak();
      Thread.Sleep(500);
      CLIMode mode = GetCLIModeAfterCR();  // Send CR to get prompt
      if (mode != CLIMode.ARM_BOOT) throw new VerifierException("Unexpected response on passthru exit");
    }

    /// <summary>
    /// Clears the shared text first so that prompt detection sees only this command's reply. With
    /// wait false it returns UNKNOWN straight away; otherwise it polls every 100 ms until a prompt,
    /// an abort or VerifyLimitSeconds.
    /// </summary>
    private CLIMode SendCommand(string command, bool wait)
    {
      lock (this) _response = string.Empty;
      Send(command);
      CLIMode mode = CLIMode.UNKNOWN;
      if (wait)
      {
        DateTime startTime = DateTime.Now;
        do
        {
          if (_abortRequest) throw new VerifierException("Stopped");
          if (DateTime.Now.Subtract(startTime).TotalSeconds > VerifyLimitSeconds) throw new VerifierException("Timeout waiting for command prompt");
          Thread.Sleep(100);
          mode = CheckForPrompt();
        } while (mode == CLIMode.UNKNOWN);
      }
      return mode;
    }

    /// <summary>
    /// Runs on the serial port's event thread and holds the same lock used when the text is cleared
    /// and in Dispose. Each byte is cast directly to a char, so byte values 0 to 255 map one-to-one
    /// onto characters.
    /// </summary>
    private void DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      lock (this)
      {
        byte[] inBuffer = new byte[1];
        StringBuilder buf = new StringBuilder();

        // read bytes until buffer empty
        while (_serialPort != null && _serialPort.IsOpen && _serialPort.BytesToRead != 0)
        {
          if (_serialPort != null) _serialPort.Read(inBuffer, 0, 1);
          buf.Append((char)inBuffer[0]);
        }

        if (buf.Length > 0)
        {
          string text = buf.ToString();

          // send text to screen with all line feeds removed
          SendTextUpdate(text.Replace("\n", string.Empty));

          // append to data received from modem (including /n line feeds)
          _response += text;
        }
      }
    }

    /// <summary>
    /// Quietly does nothing when the text is null or the port is gone or closed.
    /// </summary>
    private void Send(string text)
    {
      if (text != null && _serialPort != null && _serialPort.IsOpen)
      {
        _serialPort.Write(text);
      }
    }

    private void Send(byte b)
    {
      if (_serialPort != null && _serialPort.IsOpen)
      {
        _serialPort.Write(new byte[] { b }, 0, 1);
      }
    }

    /// <summary>
    /// Sends Control-B twice, 100 ms apart.
    /// </summary>
    private void SendCtrlB()
    {
      Send(ASCII.STX); // ^B (Control-B)
      Thread.Sleep(100);
      Send(ASCII.STX);
    }

    /// <summary>
    /// Holds the line in the break state for 500 ms.
    /// </summary>
    private void SendBreak()
    {
      if (_serialPort != null && _serialPort.IsOpen)
      {
        _serialPort.BreakState = true;
        Thread.Sleep(500);
        _serialPort.BreakState = false;
      }
    }

    /// <summary>
    /// Detaches the handler, then clears the port reference under the lock so that it cannot change
    /// while DataReceived is reading; the port itself is not closed.
    /// </summary>
    public void Dispose()
    {
      if (_serialPort != null)
      {
        _serialPort.DataReceived -= _serialDataReceivedEventHandler;
        lock (this)
        {
          _serialPort = null;
        }
      }
    }
  }
}
