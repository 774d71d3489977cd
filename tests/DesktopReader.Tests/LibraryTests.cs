/*
 * Drives the library classes directly against devices set up through Devices and a local
 * CentralServer, each disposed at the end of its test. The Modbus tests check the CRC, register
 * reads and writes, and the codes left in modbusCode. The Reader tests check how long data is
 * split and which inputs are refused before anything is written. The Central test follows one
 * session from an invalid start to a dead address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DesktopReaderLibrary;
using Xunit;

namespace DesktopReader.Tests
{
    /// <summary>
    /// The rules and error paths under the jobs: Modbus frames, the reader's commands and the
    /// central's answers.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void ModbusCrcIsTheStandardOne()
        {
            // read holding register 0, count 1, at slave 1: the frame ends 84 0A
            byte[] frame = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0, 0 };
            byte[] crc = new byte[2];
            Utils.GetCRC(frame, ref crc);
            Assert.Equal(new byte[] { 0x84, 0x0A }, crc);
            Assert.Equal(0x840A, Utils.GetCRC(frame.Take(6).ToArray(), 0));
        }

        [Fact]
        public void ModbusMasterReadsWritesAndReportsTheSlaveId()
        {
            // The reader starts with registers 0, 1 and 2 at 1, 7 and 259, and ReportSlaveID hands
            // these back in that order.
            using (Devices devices = new Devices(reader: "0=1\n1=7\n2=259\n"))
            {
                ModbusMaster modbus = new ModbusMaster();
                Assert.True(modbus.Open(Devices.READER));
                ushort[] values = new ushort[3];
                Assert.True(modbus.ReportSlaveID(1, ref values));
                Assert.Equal(new ushort[] { 1, 7, 259 }, values);
                // Writing two registers at 40 and then reading three from 39 gives 0 for the
                // untouched register 39, then the two written values.
                Assert.True(modbus.WriteMultipleRegisters(1, 40, 2, new ushort[] { 0xABCD, 5 }));
                Assert.True(modbus.ReadHoldingRegisters(1, 39, 3, ref values));
                Assert.Equal(new ushort[] { 0, 0xABCD, 5 }, values);
                Assert.False(modbus.Open("NoSuchDevice"));
            }
        }

        [Fact]
        public void ModbusMasterHandsOnDeviceErrorsAndUnplugging()
        {
            using (Devices devices = new Devices(reader: "exception=23\n"))
            {
                ModbusMaster modbus = new ModbusMaster();
                Assert.True(modbus.Open(Devices.READER));
                // With the reader set to answer with an exception, the write returns false and
                // leaves WRITE_ERROR in modbusCode.
                Assert.False(modbus.WriteMultipleRegisters(1, 1, 1, new ushort[] { 0 }));
                Assert.Equal(ReaderStatus.WRITE_ERROR, modbus.modbusCode);

                // Once the reader's file is deleted, the device counts as disconnected, and a read
                // fails with SERIAL_TIMEOUT_ERROR instead.
                File.Delete(devices.FileOf(Devices.READER));
                Assert.False(modbus.IsDeviceConnected());
                ushort[] values = new ushort[1];
                Assert.False(modbus.ReadHoldingRegisters(1, 1, 1, ref values));
                Assert.Equal(ReaderStatus.SERIAL_TIMEOUT_ERROR, modbus.modbusCode);
            }
        }

        [Fact]
        public void LongDataGoesInChunksAndBadKeysAreRefused()
        {
            using (Devices devices = new Devices())
            {
                Reader reader = new Reader();
                Assert.True(reader.Connect(Devices.READER));
                // 130 bytes, 00 to 81 in hex, make 260 hex digits; the registers checked below
                // hold the last chunk sent.
                string data = string.Concat(Enumerable.Range(0, 130).Select(i => i.ToString("X2")));
                Assert.Equal(ReaderStatus.OK, reader.WriteCodeSegment(data, 6, "", true));
                // the last chunk: offset 128, 2 bytes 80 81
                Assert.Equal(new[] { 2, 6, 128, 1, 2, 0x8081 }, new[] { 20, 21, 22, 23, 33, 34 }.Select(r => devices.Get(Devices.READER, r)));

                // A key that is not hex and a 34-character PICC value are both refused with
                // PARAMETERS_ERROR.
                Assert.Equal(ReaderStatus.PARAMETERS_ERROR, reader.WriteCodeSegment("0102", 6, "XY", true));
                Assert.Equal(ReaderStatus.PARAMETERS_ERROR, reader.ChangePICC(new string('A', 34)));
                // nothing was written: the last command is still the write
                Assert.Equal(2, devices.Get(Devices.READER, 20));
            }
        }

        [Fact]
        public void KeyListEndsAfterTheLastKey()
        {
            using (Devices devices = new Devices())
            {
                Reader reader = new Reader();
                Assert.True(reader.Connect(Devices.READER));
                OfflineKeys keys = new OfflineKeys();
                keys.CustomAuthKeys[7] = "0102";
                Assert.Equal(ReaderStatus.OK, reader.SetKeyList(ref keys));
                // slots 0 to 2 the fixed keys, 3 custom key 7, 4 the end
                Assert.Equal(new[] { 4, 7, 2, 0x0102, 0 }, new[] { 236, 237, 238, 239, 248 }.Select(r => devices.Get(Devices.READER, r)));
            }
        }

        [Fact]
        public void CentralAnswersAreTakenAsTheyCome()
        {
            using (CentralServer server = new CentralServer("error|04BADBAD|USER_SUSPENDED", "error|04BADBAD|NOT_A_STATUS"))
            {
                Central central = new Central(server.Address);
                // Before Login there is no valid session.
                Assert.Equal(CentralStatus.INVALID_SESSION, central.GetValidSession());
                Assert.Equal(CentralStatus.NO_ERROR, central.Login("admin", "admin"));
                Assert.Equal("1.7.121", central.GetCentralSetting("SysFCGIVersion"));
                // An unknown setting name gives an empty string rather than an error.
                Assert.Equal("", central.GetCentralSetting("NoSuchSetting"));

                OfflineKeys keys = new OfflineKeys();
                keys.CustomAuthKeys[9] = "stale";
                // GetSystemConfig replaces the keys rather than merging them: the stale key 9 is
                // gone, and only key 1 from the server remains.
                Assert.Equal(CentralStatus.NO_ERROR, central.GetSystemConfig(ref keys));
                Assert.Equal(16, keys.SystemKeyLength);
                Assert.Equal(new[] { 1 }, keys.CustomAuthKeys.Keys);
                Assert.Equal("0FC6D1207101BA3E6C3D096E4657EA9A", keys.GetAuthKey(1));

                Card card = new Card { UID = "04BADBAD" };
                var data = new Dictionary<string, string> { { "WriteAddress", "4" } };
                // The server was given two error answers for card 04BADBAD, and the send comes
                // back as ANY_CARD_ERROR.
                Assert.Equal(CentralStatus.ANY_CARD_ERROR, central.SendCardToCentral("USBDesktopReader", ref card, 259, ref data));
                // The failed send also removes WriteAddress from the dictionary passed by
                // reference.
                Assert.False(data.ContainsKey("WriteAddress"));

                // With port 1 on the local host, where the test expects no listener, Init returns
                // CONNECTION_ERROR.
                central.IPAddress = "127.0.0.1:1";
                Assert.Equal(CentralStatus.CONNECTION_ERROR, central.Init());
            }
        }
    }
}
