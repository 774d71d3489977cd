using System.IO;
using System.Linq;
using Xunit;

namespace DesktopReader.Tests
{
    /// <summary>
    /// The remote-key receiver, the locker lock, the offline code segment, the work after a read
    /// and the firmware upgrade, through the program's main window.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// Reads the reader's registers in the given order, so one Assert.Equal compares them all.
        /// </summary>
        private static int[] Registers(Devices devices, params int[] registers)
        {
            return registers.Select(r => devices.Get(Devices.READER, r)).ToArray();
        }

        [Fact]
        public void RemoteKeyIsSentOnceAndAMissingReceiverReported()
        {
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                Log.WaitFor("EroneReceiverThread; first read", app.Start);
                // Registers 1005 and 1006 hold 0x0811 and 0x2233, the key 08112233. Register 1001
                // is set last in the list.
                devices.Set(Devices.RECEIVER, 1002, 1, 1003, 7, 1004, 4, 1005, 0x0811, 1006, 0x2233, 1001, 1);
                Log.WaitFor("msg is Card 08112233 was sent to the active window", app.Start);
                // After a second, the message must still appear only once and register 1001 must
                // be back at 0, written by the program through the stub.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(1, Log.Occurrences("msg is Card 08112233 was sent to the active window", app.Start));
                Assert.Equal(0, devices.Get(Devices.RECEIVER, 1001));

                // A deleted device file is an unplugged device: the stub's reads and writes then
                // return FT_IO_ERROR.
                File.Delete(devices.FileOf(Devices.RECEIVER));
                Log.WaitFor("msg is Remote key receiver missing", app.Start);
            }
        }

        [Fact]
        public void LockerLockIdIsReadOrItsFailureShown()
        {
            using (Devices devices = new Devices())
            using (App app = new App(s => s.setLockerLock = true))
            {
                app.WaitForReaderThread();
                // Registers 100 and 101 give the lock ID: 0x0001 and 0xE240 read as 0001E240.
                devices.Set(Devices.READER, 100, 0x0001, 101, 0xE240);
                devices.PresentCard(0x04A1B2C3, 1 | 2);
                Log.WaitFor("msg is Locker Lock ID:0001E240", app.Start);
                Assert.Equal(5, devices.Get(Devices.READER, 20));

                devices.Set(Devices.READER, "exception", 34);
                devices.PresentCard(0x04A1B2C3, 1 | 2);
                Log.WaitFor("msg is Locker Lock read ID failed.", app.Start);
                // Setting exception to 0 ends the refusals, since only a nonzero value triggers
                // them. Register 1 is cleared as well.
                devices.Set(Devices.READER, "exception", 0, 1, 0);

                // a card other than DESFire is typed as it is
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is Card 04A1B2C3 was sent to the active window", app.Start);
            }
        }

        [Fact]
        public void CodeSegmentIsWrittenToEachCardOrItsFailureShown()
        {
            using (Devices devices = new Devices())
            using (App app = new App(s =>
            {
                s.CodeSegmentEnabled = true;
                s.CodeSegmentKey = "00112233445566778899AABBCCDDEEFF";
                s.CodeSegmentBuffer = "0102030405060708";
            }))
            {
                app.WaitForReaderThread();
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is Code segment write OK", app.Start);
                // write into the classic file 3, with the segment's key
                Assert.Equal(new[] { 2, 3, 0, 16, 0x0011, 8, 0x0102 }, Registers(devices, 20, 21, 23, 24, 25, 33, 34));

                devices.Set(Devices.READER, "exception", 21);
                devices.PresentCard(0x04A1B2C3);
                Log.WaitFor("msg is Code segment write failed", app.Start);
                // As above: the refusals end and register 1 is cleared.
                devices.Set(Devices.READER, "exception", 0, 1, 0);
            }
        }

        [Fact]
        public void DoorAppInfoIsReadAndAnOpenDesfireCardLocked()
        {
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                app.WaitForReaderThread();
                devices.PresentCard(0x04A1B2C3, 1 | 16 | 32);
                Log.WaitFor("msg is Card 04A1B2C3 was sent", app.Start);
                Assert.Equal(6, devices.Get(Devices.READER, 20));

                devices.PresentCard(0x04A1B2C4, 1 | 2 | 8);
                Log.WaitFor("msg is Card 04A1B2C4 was sent", app.Start);
                Assert.Equal(new[] { 3, 1 }, Registers(devices, 20, 23));
            }
        }

        [Fact]
        public void FirmwareIsUpgradedOrItsFailureShown()
        {
            string image = Path.GetTempFileName();
            // Image byte i holds i, so bytes 64 and 65 are 0x40 and 0x41, saved high byte first as
            // register 511 = 0x4041.
            File.WriteAllBytes(image, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            using (Devices devices = new Devices())
            using (App app = new App())
            {
                app.WaitForReaderThread();
                Properties.Settings.Default.UpgradeBin = image;
                // Assigning the setting is all the test does to start the upgrade, and the wait
                // allows 30 seconds for it.
                Log.WaitFor("msg is Reader firmware upgraded", app.Start, 30);
                // the last page: page 1, bytes 64 and 65 first
                Assert.Equal(new[] { 7, 2, 1, 0x4041 }, Registers(devices, 20, 21, 510, 511));

                // With register 504 at 1, the second upgrade must end in failure.
                devices.Set(Devices.READER, 504, 1);
                Properties.Settings.Default.UpgradeBin = image;
                Log.WaitFor("msg is Reader firmware upgrade failed", app.Start, 30);
            }
            // Deleted only after the window has quit and the devices are gone.
            File.Delete(image);
        }
    }
}
