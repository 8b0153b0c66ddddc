/*
 * Runs the serial jobs (Booter, Eraser, Verifier and Loader) against a simulated terminal.
 * TerminalLine gives each job its Port, while its Terminal lets a test power cycle, hang,
 * reconfigure or unplug the device. Each job reports through events, which the tests turn into
 * bracketed tokens in a Recorder; a test then waits for a token or checks the order of tokens.
 * Disposing the Terminal while the line stays up acts as unplugging it, and the tests expect a job
 * started then to end with ProtocolError. LoaderTests builds its packages in a temporary directory
 * of its own for each test.
 */
using System;
using System.IO;
using EllaNex.SerialLoader;
using Xunit;

namespace EllaNex.Tests
{
    public class BooterTests
    {
        [Fact]
        public void BooterStartsTheApplicationAndSeesAReset()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = new Recorder();
                Booter booter = new Booter(line.Port);
                // Text delivers the terminal's raw output, so prompts such as "lua> " can be
                // matched directly in the log.
                booter.Text += log.Add;
                booter.Reset += () => log.Add("<Reset>");
                booter.Complete += result => log.Add("<" + result + ">");
                booter.StartBoot();
                Assert.True(log.WaitFor("lua> "));

                line.Terminal.PowerCycle();
                Assert.True(log.WaitFor("<Reset>"));
                // With the reset token removed, the terminal's own output must end at the boot
                // prompt after the power cycle.
                Assert.EndsWith("\r\nboot# ", log.Log.Replace("<Reset>", ""));

                // Later waits only search from this mark, so matches from earlier in the log don't
                // count.
                int mark = log.Mark();
                // The test types on the port itself to bring the terminal to the "# " prompt
                // before asking the Booter to start.
                line.Port.Write("start nolua\r");
                Assert.True(log.WaitFor("\r\n# ", mark));
                booter.Start();
                Assert.True(log.WaitFor("<Success>", mark));
                Assert.True(log.WaitFor("\r\nlua> ", mark));

                // The terminal is already at the lua prompt, so a second Start must report
                // WrongState.
                booter.Start();
                Assert.True(log.WaitFor("<WrongState>", mark));
                booter.AbortBoot();

                // Started again, it watches again
                mark = log.Mark();
                // After AbortBoot a fresh StartBoot must report a power cycle again.
                booter.StartBoot();
                line.Terminal.PowerCycle();
                Assert.True(log.WaitFor("<Reset>", mark));
                booter.AbortBoot();
                booter.Dispose();
            }
        }
    }

    public class EraserTests
    {
        /// <summary>
        /// Handlers are attached before StartErase, so no early progress or result can be missed.
        /// </summary>
        private static Eraser StartErase(TerminalLine line, Recorder log)
        {
            Eraser eraser = new Eraser(line.Port);
            eraser.Progress += percent => log.Add("<" + percent + "%>");
            eraser.Complete += result => log.Add("<" + result + ">");
            eraser.StartErase();
            return eraser;
        }

        [Fact]
        public void EraserErasesWithProgress()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = new Recorder();
                Eraser eraser = StartErase(line, log);

                Assert.True(log.WaitFor("<Success>"));
                // At least one progress token must come before 100%, and that must come before
                // Success.
                log.AssertOrder("%>", "<100%>", "<Success>");
                eraser.Dispose();
            }
        }

        [Fact]
        public void EraserEndsOnceWhenAbortedOrUnplugged()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = new Recorder();
                Eraser eraser = StartErase(line, log);
                Assert.True(log.WaitFor("%>"));
                eraser.AbortErase();
                // Checked right after the abort with no wait: Cancelled follows the last progress
                // token and nothing comes after it.
                Assert.EndsWith("%><Cancelled>", log.Log);
                eraser.Dispose();

                // With the terminal gone but the port still there, a new erase must end in
                // ProtocolError.
                line.Terminal.Dispose();
                log = new Recorder();
                eraser = StartErase(line, log);
                Assert.True(log.WaitFor("<ProtocolError>"));
                eraser.Dispose();
            }
        }
    }

    public class VerifierTests
    {
        /// <summary>
        /// The callback runs after the 30-second default is set, so a test can shorten it. It also
        /// runs before the logging handlers are attached, and event handlers run in the order they
        /// were added, so a handler it adds runs before the logging ones.
        /// </summary>
        internal static Recorder Verify(TerminalLine line, Action<Verifier> checks)
        {
            Recorder log = new Recorder();
            Verifier verifier = new Verifier(line.Port);
            verifier.VerifyLimitSeconds = 30;
            checks(verifier);
            verifier.MobileID += id => log.Add("<" + id + ">");
            verifier.ModemVersions += (firmwareMajor, firmwareMinor, hardwareMajor, hardwareMinor, protocol) =>
                log.Add(string.Format("<{0}.{1},{2}.{3},{4}>", firmwareMajor, firmwareMinor, hardwareMajor, hardwareMinor, protocol));
            verifier.VerifyState += (type, state) => log.Add("<" + type + " " + state + ">");
            verifier.Complete += result => log.Add("<Complete " + result + ">");
            verifier.StartVerify();
            // Any Complete result ends the wait; the Verifier is disposed before the log is
            // returned.
            Assert.True(log.WaitFor("<Complete "));
            verifier.Dispose();
            return log;
        }

        [Fact]
        public void VerifierPassesEachCheckOfAGoodTerminal()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = Verify(line, verifier =>
                {
                    verifier.VerifySatelliteRegistration = true;
                    verifier.VerifySatelliteSignalLevel = 40;
                    verifier.VerifyGpsFix = true;
                    verifier.VerifyGpsCount = 5;
                    verifier.VerifyGprs1Registration = true;
                    verifier.VerifyGprs1Signal = true;
                    verifier.VerifyGprs1SignalLevel = 10;
                    verifier.VerifyGprs1Apn = "internet";
                });

                // The mobile ID comes first, then the modem versions: firmware major.minor,
                // hardware major.minor, then protocol.
                log.AssertOrder("<01234567SKY89AB>", "<5.3,2.1,4>");
                foreach (string type in new[] { "IDPRegistration", "IDPSignalStrength", "GPSFix", "GPSSatellites", "GPRS1Registration", "GPRS1SignalStrength" })
                {
                    // Each check goes through Pending, Verifying and Completed before the overall
                    // Success.
                    log.AssertOrder("<" + type + " Pending>", "<" + type + " Verifying>", "<" + type + " Completed>", "<Complete Success>");
                }
                // After the run, the terminal's reply to "gprs" must show the APN that was
                // configured.
                Assert.Contains("APN: internet", line.Command("gprs\r"));
            }
        }

        [Fact]
        public void VerifierTalksCrcToATerminalInCrcMode()
        {
            // In CRC mode the terminal expects checksummed exchanges, and the result must be the
            // same as without them.
            using (TerminalLine line = new TerminalLine(terminal => terminal.Crc = true))
            {
                Recorder log = Verify(line, verifier => verifier.VerifySatelliteRegistration = true);
                log.AssertOrder("<01234567SKY89AB>", "<IDPRegistration Completed>", "<Complete Success>");
            }
        }

    }

    public class VerifierCheckTests
    {
        [Fact]
        public void VerifierFailsACheckTheTerminalCannotPass()
        {
            using (TerminalLine line = new TerminalLine(terminal => terminal.NoGpsFix = true))
            {
                Recorder log = VerifierTests.Verify(line, verifier =>
                {
                    // The 12-second limit runs out while the GPS fix check is still failing, so
                    // registration passes, the fix fails and the run ends in Timeout.
                    verifier.VerifyLimitSeconds = 12;
                    verifier.VerifySatelliteRegistration = true;
                    verifier.VerifyGpsFix = true;
                });
                log.AssertOrder("<IDPRegistration Completed>", "<GPSFix Failed>", "<Complete Timeout>");
            }
        }

        [Fact]
        public void VerifierPassesGprsChecksOfATerminalWithoutGprs()
        {
            using (TerminalLine line = new TerminalLine(terminal => terminal.NoGprs = true))
            {
                // Without GPRS the registration check stays Pending, and the run still succeeds
                // with no Failed state.
                Recorder log = VerifierTests.Verify(line, verifier => verifier.VerifyGprs2Registration = true);
                log.AssertOrder("<GPRS2Registration Pending>", "<Complete Success>");
                Assert.DoesNotContain("Failed", log.Log);
            }
        }

        [Fact]
        public void VerifierEndsWithAProtocolErrorWhenTheTerminalHangsOrIsUnplugged()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = VerifierTests.Verify(line, verifier =>
                {
                    verifier.VerifyLimitSeconds = 5;
                    // This handler runs before the logging one and hangs the terminal as soon as
                    // the ID arrives, so the 5-second limit ends the run.
                    verifier.MobileID += id => line.Terminal.Hung = true;
                });
                log.AssertOrder("<01234567SKY89AB>", "<Complete ProtocolError>");

                line.Terminal.Dispose();
                log = VerifierTests.Verify(line, verifier => { });
                // An unplugged terminal gives no ID, versions or states, only ProtocolError.
                Assert.Equal("<Complete ProtocolError>", log.Log);
            }
        }
    }

    public class LoaderTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "LoaderTests-" + Guid.NewGuid());

        public void Dispose()
        {
            // Every loader test creates packages, so the directory exists when Dispose runs.
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Setup runs before StartPackageDownload. A null filenames makes the Loader use the images
        /// in the package.
        /// </summary>
        private static Recorder Load(TerminalLine line, string packagePath, Action<Loader> setup = null, string[] filenames = null)
        {
            Recorder log = new Recorder();
            Loader loader = new Loader(line.Port);
            loader.LoadState += (type, state, version) => log.Add("<" + type + " " + state + " " + version + ">");
            loader.TerminalID += id => log.Add("<Terminal " + id + ">");
            loader.Complete += result => log.Add("<Complete " + result + ">");
            if (setup != null)
            {
                setup(loader);
            }
            loader.StartPackageDownload(packagePath, filenames);
            Assert.True(log.WaitFor("<Complete "));
            loader.Dispose();
            return log;
        }

        [Fact]
        public void LoaderLoadsWhatTheTerminalLacks()
        {
            using (TerminalLine line = new TerminalLine())
            {
                string package = Packages.Create(_directory, "Demo", null, "FileSystem-2.0.img", "ARMBase-1.0.bin", "AVRApplication-3.1.bin");
                // The Loader may raise the speed to 115200 while loading, but the port must end at
                // 9600.
                Recorder log = Load(line, package, loader => loader.MaximumBaud = 115200);
                // States are reported in AVRApplication, ARMBase, FileSystem order, not in package
                // order. All three come first as None, then the terminal ID, then each image loads
                // in that order.
                log.AssertOrder("<AVRApplication None >", "<ARMBase None >", "<FileSystem None >", "<Terminal 01234567>",
                    "<AVRApplication Loading 3.1>", "<AVRApplication Loaded 3.1>", "<ARMBase Loading 1.0>", "<ARMBase Loaded 1.0>",
                    "<FileSystem Loading 2.0>", "<FileSystem Loaded 2.0>", "<Complete Success>");
                Assert.Equal(9600, line.Port.BaudRate);
                // The terminal's info output must list every loaded image with its version.
                Assert.Contains("\r\nAVRApplication 3.1\r\nARMBase 1.0\r\nFileSystem 2.0\r\nboot# ", line.Command("info\r"));

                // A second run finds everything present and loads nothing.
                log = Load(line, package);
                Assert.DoesNotContain("Load", log.Log);
                log.AssertOrder("<AVRApplication Present 3.1>", "<ARMBase Present 1.0>", "<FileSystem Present 2.0>", "<Complete Success>");

                // With TargetFormat set, ARMBase stays present but FileSystem is loaded again.
                log = Load(line, package, loader => loader.TargetFormat = true);
                log.AssertOrder("<ARMBase Present 1.0>", "<FileSystem Loaded 2.0>", "<Complete Success>");
            }
        }

        [Fact]
        public void LoaderAnswersTheBootPasswordFromThePackage()
        {
            using (TerminalLine line = new TerminalLine(terminal => terminal.BootPassword = "secret"))
            {
                // The package passwords are tried in order, so "wrong" fails and "secret" lets the
                // load go on.
                string package = Packages.Create(_directory, "Protected", "<package><bootPassword>wrong</bootPassword><bootPassword>secret</bootPassword></package>", "ARMAux-1.bin");
                Recorder log = Load(line, package);
                log.AssertOrder("<ARMAux Loaded 1>", "<Complete Success>");
            }
        }

        [Fact]
        public void LoaderEndsWithAProtocolErrorOnACrcErrorOrAnImageItCannotRead()
        {
            using (TerminalLine line = new TerminalLine())
            {
                string package = Packages.Create(_directory, "Noisy", null, "ARMBase-1.0.bin", "ARMAux-1.bin");
                bool noise = true;
                // The noise flag limits this to one stray byte, written after the first non-zero
                // progress report.
                Recorder log = Load(line, package, loader => loader.Progress += percent =>
                {
                    // One stray byte on the line while the image goes out
                    if (percent > 0 && noise)
                    {
                        noise = false;
                        line.Port.Write(new byte[] { 0x55 }, 0, 1);
                    }
                });
                // The corrupted transfer fails ARMBase and ends the run, so ARMAux is never
                // started.
                log.AssertOrder("<ARMBase Loading 1.0>", "<ARMBase Failed 1.0>", "<Complete ProtocolError>");
                Assert.DoesNotContain("<ARMAux Loading", log.Log);

                // The given file is not in the directory, so nothing loads and the run ends in
                // ProtocolError.
                log = Load(line, package, null, new[] { Path.Combine(_directory, "ARMBase-2.0.bin") });
                Assert.DoesNotContain("Loading", log.Log);
                Assert.EndsWith("<Complete ProtocolError>", log.Log);
            }
        }

        [Fact]
        public void LoaderAbortedCompletesCancelledOnce()
        {
            using (TerminalLine line = new TerminalLine())
            {
                Recorder log = new Recorder();
                Loader loader = new Loader(line.Port);
                // This handler leaves out the version, so the tokens read "<ARMBase None>".
                loader.LoadState += (type, state, version) => log.Add("<" + type + " " + state + ">");
                loader.Complete += result => log.Add("<Complete " + result + ">");
                loader.StartPackageDownload(Packages.Create(_directory, "Aborted", null, "ARMBase-1.0.bin"), null);

                Assert.True(log.WaitFor("<ARMBase None>"));
                loader.AbortTransfer();
                loader.AbortTransfer();
                // Two aborts give exactly one Cancelled and nothing else after the first state.
                Assert.Equal("<ARMBase None><Complete Cancelled>", log.Log);
                loader.Dispose();
            }
        }
    }
}
