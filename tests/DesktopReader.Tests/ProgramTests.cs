/*
 * Runs the program's main window through App, with devices and, where needed, a central server set
 * up for each test. Background work is detected by waiting for log lines written after a start
 * mark. Each test follows one path: start-up messages, the six-row message list, reader type and
 * firmware, losing and regaining the reader, sending a card once, editing and saving settings,
 * sleep and resume, and quitting. Form members are reached by name through reflection, and reads
 * and clicks on the window go through OnUI.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DesktopReader.Tests
{
    /// <summary>
    /// Start, reader detection, keyboard wedge, settings, the sleep and exit, through the
    /// program's main window.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Returns the texts of the message rows, top row first, read inside OnUI.
        /// </summary>
        private static string[] Messages(App app)
        {
            return app.OnUI(() => app.Field<ListView>("lstwMessages").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        [Fact]
        public void StartListsTheDevicesNewestFirst()
        {
            using (new Devices())
            using (App app = new App())
            {
                Log.WaitFor("Remote key receiver connected", app.Start);
                // The list shows the newest message first, so the remote key receiver, announced
                // after the reader, leads.
                Assert.Equal(new[] { "Remote key receiver connected", "Reader connected" }, Messages(app).Take(2));

                // Settings hides the main window; the tray menu's Open shows it again
                app.Call("llSettings_LinkClicked", null, null);
                Assert.False(app.OnUI(() => app.Window.Visible));
                app.OnUI(() => { app.Field<Settings>("settingsForm").btnCancel.PerformClick(); return 0; });
                app.Call("menuItemShowApp_Click", null, EventArgs.Empty);
                Assert.True(app.OnUI(() => app.Window.Visible && app.Window.WindowState == FormWindowState.Normal));
            }
        }

        [Fact]
        public void MessageListKeepsTheLastSix()
        {
            using (new Devices())
            using (App app = new App())
            {
                for (int i = 0; i < 8; i++)
                {
                    app.Call("AddMessageToList", "message " + i, "", 2);
                    // The pause gives each message its own millisecond: rows of the same
                    // millisecond compare equal, so their order in the list would not be fixed.
                    Thread.Sleep(5);
                }
                // Eight messages go in and six remain, so message 0 and message 1 are dropped.
                Assert.Equal(new[] { "message 7", "message 6", "message 5", "message 4", "message 3", "message 2" }, Messages(app));

                // rows of the same millisecond, and a row with itself, are equal
                ListViewItemComparer comparer = new ListViewItemComparer();
                ListViewItem row = new ListViewItem(new[] { "a", "", "5" });
                Assert.Equal(0, comparer.Compare(row, row));
                // The first column does not take part: "a" and "b" with the same 5 compare as 0.
                Assert.Equal(0, comparer.Compare(row, new ListViewItem(new[] { "b", "", "5" })));
            }
        }

        [Fact]
        public void ReaderTypeAndFirmwareAreRead()
        {
            // setSendCardToApp starts false, so its change to true after the reader is read can be
            // seen; the reader's 260 is saved as the firmware string "260".
            using (new Devices(reader: "0=2\n2=260\n"))
            using (App app = new App(s => s.setSendCardToApp = false))
            {
                Log.WaitFor("Reader connected", app.Start);
                app.WaitForReaderThread();
                // a prox reader only sends cards to the active window
                Assert.True(Properties.Settings.Default.setSendCardToApp);
                Assert.Equal("260", Properties.Settings.Default.ReaderFirmware);
            }
        }

        [Fact]
        public void NoReaderDetected()
        {
            using (new Devices(reader: null))
            using (App app = new App())
            {
                Log.WaitFor("No reader detected", app.Start);
            }
        }

        [Fact]
        public void ReaderRemovalAndArrivalAreFollowed()
        {
            // Windows codes for a device-change message and for its arrival and completed-removal
            // events.
            const int WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004;
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                app.WaitForReaderThread();
                // The reader's file contents are kept so that the same reader can be restored
                // after the removal.
                string file = File.ReadAllText(devices.FileOf(Devices.READER));
                File.Delete(devices.FileOf(Devices.READER));
                // WndProc is called directly with the removal notice, with no real device event
                // involved.
                app.Call("WndProc", Message.Create(IntPtr.Zero, WM_DEVICECHANGE, (IntPtr)DBT_DEVICEREMOVECOMPLETE, IntPtr.Zero));
                Log.WaitFor("msg is No reader detected", app.Start);
                // the reader thread marks the reader missing once the message is shown
                Thread.Sleep(500);

                File.WriteAllText(devices.FileOf(Devices.READER), file);
                app.Call("WndProc", Message.Create(IntPtr.Zero, WM_DEVICECHANGE, (IntPtr)DBT_DEVICEARRIVAL, IntPtr.Zero));
                // After the file is back and an arrival is signalled, the program finds its reader
                // still working, and a presented card then reaches the active window.
                Log.WaitFor("New device connected to PC, but our reader is doing fine", app.Start);
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is Card 04A1B2C3 was sent to the active window", app.Start);
            }
        }

        [Fact]
        public void CardIsSentToTheActiveWindowOnce()
        {
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                app.WaitForReaderThread();
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("Card 04A1B2C3 was sent to the active window", app.Start);
                // After a second, the reader's register 1 is back at 0 and the log holds a single
                // send, so the card was not sent twice.
                Thread.Sleep(1000);
                Assert.Equal(0, devices.Get(Devices.READER, 1));
                Assert.Equal(1, Log.Occurrences("msg is Card 04A1B2C3 was sent to the active window", app.Start));
            }
        }
    
        private static T Control<T>(Settings form, string name)
        {
            // GetField returns null for a name with no such private field, and GetValue then
            // throws NullReferenceException.
            return (T)typeof(Settings).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void SettingsAreSavedOrDroppedAndANewServerIsContacted()
        {
            using (CentralServer central = new CentralServer())
            using (new Devices())
            using (App app = new App())
            {
                app.Call("llSettings_LinkClicked", null, null);
                Settings form = app.Field<Settings>("settingsForm");
                TextBox server = Control<TextBox>(form, "txtServerAddress");
                // An edit followed by Cancel is dropped: the form reopened from the tray menu
                // shows the empty address again.
                app.OnUI(() => server.Text = "edited");
                app.OnUI(() => { form.btnCancel.PerformClick(); return form.Visible; });
                app.Call("menuItemSettings_Click", null, EventArgs.Empty);
                Assert.Equal("", app.OnUI(() => server.Text));

                // Choosing the central, filling in its address and login and saving makes the
                // program connect to that server.
                app.OnUI(() =>
                {
                    Control<RadioButton>(form, "rbConnectToCentral").Checked = true;
                    server.Text = central.Address;
                    Control<TextBox>(form, "txtUsername").Text = "admin";
                    Control<TextBox>(form, "txtPassword").Text = "admin";
                    Control<Button>(form, "btnSave").PerformClick();
                    return form.Visible;
                });
                Log.WaitFor("Connected to the central", app.Start);
                // Reload reads the stored values back, so the asserts see what Save wrote and not
                // values held in memory.
                Properties.Settings.Default.Reload();
                Assert.Equal(central.Address, Properties.Settings.Default.setServerAddress);
                Assert.False(Properties.Settings.Default.setSendCardToApp);
            }
        }

        [Fact]
        public void SleepDisconnectsAndResumeReconnectsTheReader()
        {
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                app.WaitForReaderThread();
                // The waits below only look at log lines after mark, so lines from start-up cannot
                // satisfy them.
                int mark = Log.Count;
                app.Call("OnPowerChange", null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                Log.WaitFor("Disconnecting reader", mark);
                app.Call("OnPowerChange", null, new PowerModeChangedEventArgs(PowerModes.Resume));
                Log.WaitFor("Reader thread has started", mark);
                Thread.Sleep(700);
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("Card 04A1B2C3 was sent to the active window", mark);
            }
        }

        [Fact]
        public void TrayQuitEndsTheProgram()
        {
            using (new Devices())
            using (App app = new App())
            {
                // Quit runs the menuItem1_Click handler from the tray menu.
                app.Quit("menuItem1_Click", null, EventArgs.Empty);
            }
        }
    }
}
