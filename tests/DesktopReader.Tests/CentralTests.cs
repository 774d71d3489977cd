using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DesktopReader.Tests
{
    /// <summary>
    /// The central connection and cards sent to the central, through the program's main window
    /// and the stand-in central.
    /// </summary>
    public class CentralTests
    {
        /// <summary>
        /// App resets every setting to its default before running this lambda, so only the
        /// central's loopback address and free port, the user, the password and the code-segment
        /// flag differ between these tests.
        /// </summary>
        private static App CentralMode(CentralServer central, string password = "admin", bool codeSegment = false)
        {
            return new App(s =>
            {
                s.setSendCardToApp = false;
                s.setServerAddress = central.Address;
                s.setUsername = "admin";
                s.setPassword = password;
                s.CodeSegmentEnabled = codeSegment;
            });
        }

        [Fact]
        public void ConnectsShowsTheCentralAndHandsTheKeysToTheReader()
        {
            using (CentralServer central = new CentralServer())
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                LinkLabel link = app.Field<LinkLabel>("llCentral");
                // OnUI reads the control through Window.Invoke, on the window's own UI thread.
                Assert.Equal("Demo central", app.OnUI(() => link.Text));
                Assert.True(app.OnUI(() => link.Visible));
                // key slot 1: the offline authentication key 0011..., 16 bytes
                Assert.Equal(new[] { 2, 0, 16, 0x0011 }, new[] { 212, 213, 214, 215 }.Select(r => devices.Get(Devices.READER, r)));
                // Get also gives 0 when the file has no line for the register.
                Assert.Equal(0, devices.Get(Devices.READER, 3));
                // no key value reaches the debug log
                Assert.Equal(0, Log.Occurrences("0F0E0D0C0B0A0908", app.Start) + Log.Occurrences("00112233445566778899AABBCCDDEEFF", app.Start));
            }
        }

        [Fact]
        public void WrongPasswordIsReported()
        {
            using (CentralServer central = new CentralServer())
            using (new Devices())
            using (App app = CentralMode(central, "wrong"))
            {
                Log.WaitFor("msg is Wrong user name or password", app.Start);
                // Checked once the error is logged, so no connect message may come before it.
                Assert.Equal(0, Log.Occurrences("msg is Connected to the central", app.Start));
            }
        }

        [Fact]
        public void OldCentralVersionIsRefused()
        {
            // The central reads a copy of central.txt with this text replaced, so it reports the
            // older version.
            using (CentralServer central = new CentralServer("SysFCGIVersion|1.7.121", "SysFCGIVersion|1.6.200"))
            using (new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Unsupported Central Version", app.Start);
            }
        }

        [Fact]
        public void UnreachableCentralStartsOfflineWithTheCodeSegment()
        {
            // Disposing at once kills the process and leaves an address where nothing listens, so
            // the connection fails.
            CentralServer closed = new CentralServer();
            closed.Dispose();
            using (new Devices())
            using (App app = CentralMode(closed, codeSegment: true))
            {
                Log.WaitFor("msg is Controller not reachable!", app.Start);
                // Even without the central, the reader thread must start.
                Log.WaitFor("Reader thread has started", app.Start);
            }
        }

        [Fact]
        public void KnownCardIsWrittenAndItsResultReachesTheCentral()
        {
            using (CentralServer central = new CentralServer())
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                // Waits for the thread's start line plus 700 ms, so its first pass, which ignores
                // cards, is over before the card is put on the reader.
                app.WaitForReaderThread();
                // Stores length 4 in register 5, 0x04A1 (1185) in register 6, 0xB2C3 (45763) in
                // register 7 and the flags in register 1, in one rewrite of the file.
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is John Smith (04A1B2C3)", app.Start);
                // write command into file 4 of 4 bytes DEADBEEF
                Assert.Equal(new[] { 2, 4, 4, 0xDEAD, 0xBEEF }, new[] { 20, 21, 33, 34, 35 }.Select(r => devices.Get(Devices.READER, r)));
                // Output holds every line the central process has printed so far, read under its
                // lock.
                Assert.Contains("card result 04A1B2C3: 20", central.Output);
            }
        }

        [Fact]
        public void ReaderArrivingWhileAKeyIsAtTheCentralIsShownWithIt()
        {
            // With reader set to null no reader file is written, so only the receiver is plugged
            // in at start.
            using (CentralServer central = new CentralServer())
            using (Devices devices = new Devices(reader: null))
            using (App app = CentralMode(central))
            {
                Log.WaitFor("EroneReceiverThread; first read", app.Start);
                // the reader thread holds the reader for 4 s while it waits for the arriving reader
                app.Call("WndProc", Message.Create(IntPtr.Zero, 0x0219, (IntPtr)0x8000, IntPtr.Zero));
                Thread.Sleep(500);
                // The reader file appears 500 ms later, inside the reader thread's wait, with the
                // same registers Devices gives by default.
                File.WriteAllText(devices.FileOf(Devices.READER), "0=1\n2=259\n");
                // Register 1001 comes last in the list. Registers 1005 and 1006 hold 0x0811 and
                // 0x2233, shown together as the key 08112233.
                devices.Set(Devices.RECEIVER, 1002, 1, 1003, 7, 1004, 4, 1005, 0x0811, 1006, 0x2233, 1001, 1);
                Log.WaitFor("msg is Pro Remote (08112233)", app.Start);
                Log.WaitFor("msg is Reader connected", app.Start);
            }
        }

        [Fact]
        public void SecondWriteIsDoneWhileTheCentralAsksForIt()
        {
            using (CentralServer central = new CentralServer())
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                app.WaitForReaderThread();
                devices.PresentCard(0x04D4E5F6);
                Log.WaitFor("msg is Jane Doe (04D4E5F6)", app.Start);
                Assert.Equal(new[] { 5, 0xBABE }, new[] { 21, 34 }.Select(r => devices.Get(Devices.READER, r)));
                // Exactly two lines, no more and no fewer, may start with this result.
                Assert.Equal(2, central.Output.Split('\n').Count(l => l.StartsWith("card result 04D4E5F6: 20")));
            }
        }

        [Fact]
        public void UnknownCentralAndReaderErrorsAreShown()
        {
            // string.Replace inserts the extra card line before every "name|" in the copied data.
            using (CentralServer central = new CentralServer("name|", "card|04111111|PHONE NUMBER||-1|\nname|"))
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                app.WaitForReaderThread();
                devices.PresentCard(0x04999999);
                Log.WaitFor("msg is Unknown (04999999)", app.Start);

                // a card type whose text holds braces
                devices.PresentCard(0x04111111);
                // The awaited text holds a literal {0}, so the braces must reach the log
                // unformatted.
                Log.WaitFor("DEBUG: Central Phone Number: +{0} (04111111)", app.Start);

                devices.PresentCard(0x04BADBAD);
                Log.WaitFor("msg is Error processing card (Unknown): User Suspended", app.Start);

                // While exception is nonzero, the stub refuses every 0x10 write with that code.
                // Reads still answer.
                devices.Set(Devices.READER, "exception", 23);
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is Error processing card (Valid): Card write failed", app.Start);
                // the reader cannot acknowledge the card either
                devices.Set(Devices.READER, "exception", 0, 1, 0);
            }
        }

        [Fact]
        public void ConfigurationCardStoresTheOfflineConfiguration()
        {
            using (CentralServer central = new CentralServer())
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                app.WaitForReaderThread();
                // Call runs the method through Window.Invoke, which returns only once the method
                // has returned.
                app.Call("showSettingsDialog");
                devices.PresentCard(0x0455AA66);
                Log.WaitFor("msg is Invalid card for configuration (0455AA66)", app.Start);
                // Settings.Default is the one process-wide settings object that App resets for
                // each window.
                Properties.Settings settings = Properties.Settings.Default;
                Assert.Equal(new[] { "Demo project", "00112233445566778899AABBCCDDEEFF", "0102030405060708", "OK" },
                    new[] { settings.CodeSegmentName, settings.CodeSegmentKey, settings.CodeSegmentBuffer, settings.CodeSegmentStatus });
                // The label is private to the Settings form, and the window keeps that form in its
                // private settingsForm field, so both are fetched by reflection.
                Label status = (Label)typeof(Settings).GetField("lblOfflineConfigStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .GetValue(app.Field<Settings>("settingsForm"));
                Assert.StartsWith("Project: Demo project", app.OnUI(() => status.Text));
            }
        }

        [Fact]
        public void UnauthenticatedDesfireCardIsPersonalized()
        {
            // The copied data turns ProtectedCardCreation on.
            using (CentralServer central = new CentralServer("ProtectedCardCreation|false", "ProtectedCardCreation|true"))
            using (Devices devices = new Devices())
            using (App app = CentralMode(central))
            {
                Log.WaitFor("msg is Connected to the central", app.Start);
                app.WaitForReaderThread();
                devices.PresentCard(0x04777777, 1 | 2);
                Log.WaitFor("msg is Personalization OK", app.Start);
                // create application with the offline authentication key, changing the PICC key
                Assert.Equal(new[] { 4, 3, 16, 0x0011, 16, 0xFFEE }, new[] { 20, 23, 24, 25, 33, 34 }.Select(r => devices.Get(Devices.READER, r)));
                Log.WaitFor("msg is Unknown (04777777)", app.Start);
                // Firmware=259 is the value of the reader's register 2 that Devices writes by
                // default.
                Assert.Contains("request card: ReaderType=USBDesktopReader Firmware=259 UID=04777777 DesfireCard=True Authenticated=True PersonalizationDone=1", central.Output);
            }
        }
    }
}
