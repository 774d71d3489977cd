// STAND-IN for the FTDI driver's .NET wrapper (FTD2XX_NET) and the USB devices behind it, so
// that ModbusMaster runs without the Windows driver and the real devices. Only the members that
// ModbusMaster calls are here.
//
// Each device is a text file in the folder named by the environment variable FTDI_STUB_DIR,
// named after its description (USBDesktopReader.txt, USBEroneReceiver.txt). No folder, no
// device; a deleted file is an unplugged device. The file is the device's register bank, one
// "register=value" a line (decimal, 16 bit, an absent register reads 0). The device answers
// Modbus RTU frames: 0x03 reads registers, 0x10 writes them (saved back into the file), 0x11
// (report slave ID) answers with registers 0 to 2. A frame with a bad CRC gets no reply. While
// the file holds a line "exception=N", every 0x10 write is answered with exception code N.
using System;
using System.Collections.Generic;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// Only four of the driver's status values, numbered 0 to 3 here. The driver's enum has
        /// more, with FT_INVALID_HANDLE between FT_OK and FT_DEVICE_NOT_FOUND, so the numbers
        /// differ.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public class FT_DEVICE_INFO_NODE
        {
            public UInt32 Flags;
            public UInt32 Type;
            public UInt32 ID;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
        }

        private string deviceFile;
        private byte[] reply = new byte[0];
        private int replyPos;

        public bool IsOpen
        {
            get { return deviceFile != null; }
        }

        private static string[] DeviceFiles()
        {
            string dir = Environment.GetEnvironmentVariable("FTDI_STUB_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new string[0];
            }
            string[] files = Directory.GetFiles(dir, "*.txt");
            Array.Sort(files);
            return files;
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = (UInt32)DeviceFiles().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] files = DeviceFiles();
            for (int i = 0; i < devicelist.Length && i < files.Length; i++)
            {
                string name = Path.GetFileNameWithoutExtension(files[i]);
                devicelist[i] = new FT_DEVICE_INFO_NODE { ID = 0x04036001, LocId = (UInt32)i, SerialNumber = name, Description = name };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            foreach (string file in DeviceFiles())
            {
                if (Path.GetFileNameWithoutExtension(file) == serialnumber)
                {
                    deviceFile = file;
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            deviceFile = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Does nothing here, unlike the driver, which re-enumerates the device on the USB bus.
        /// </summary>
        public FT_STATUS CyclePort()
        {
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The baud rate is ignored, as are the arguments of the three setters that call this. Only
        /// whether a device is open decides the result, where the driver applies the value to the
        /// device.
        /// </summary>
        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return SetBaudRate(0);
        }

        public FT_STATUS InTransferSize(UInt32 InTransferSize)
        {
            return SetBaudRate(0);
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return SetBaudRate(0);
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = "";
            if (!IsOpen || !File.Exists(deviceFile))
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            SerialNumber = Path.GetFileNameWithoutExtension(deviceFile);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Always 0 here. The driver reports the bytes still queued for sending.
        /// </summary>
        public FT_STATUS GetTxBytesWaiting(ref UInt32 TxQueue)
        {
            TxQueue = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Bit 0 of purgemask drops the unread reply.
        /// </summary>
        public FT_STATUS Purge(UInt32 purgemask)
        {
            if ((purgemask & 1) != 0)
            {
                reply = new byte[0];
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns at once with whatever reply bytes are left, possibly none. The driver waits up
        /// to the read timeout for the requested count.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            numBytesRead = 0;
            string serial;
            if (GetSerialNumber(out serial) != FT_STATUS.FT_OK)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            while (numBytesRead < numBytesToRead && replyPos < reply.Length)
            {
                dataBuffer[numBytesRead++] = reply[replyPos++];
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The reply is built within this call and is ready at once. With the driver it arrives
        /// from the device later.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            numBytesWritten = 0;
            string serial;
            if (GetSerialNumber(out serial) != FT_STATUS.FT_OK)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            byte[] frame = new byte[numBytesToWrite];
            Array.Copy(dataBuffer, frame, numBytesToWrite);
            numBytesWritten = (UInt32)numBytesToWrite;
            reply = new byte[0];
            replyPos = 0;
            if (frame.Length < 4 || Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
            {
                return FT_STATUS.FT_OK;
            }
            List<string> lines = new List<string>(File.ReadAllLines(deviceFile));
            List<byte> answer = new List<byte> { frame[0], frame[1] };
            int start = frame.Length > 5 ? frame[2] << 8 | frame[3] : 0;
            int count = frame.Length > 5 ? frame[4] << 8 | frame[5] : 0;
            if (frame[1] == 0x03)
            {
                answer.Add((byte)(count * 2));
                for (int i = 0; i < count; i++)
                {
                    AddRegister(answer, Register(lines, (start + i).ToString()));
                }
            }
            else if (frame[1] == 0x10 && Register(lines, "exception") != 0)
            {
                answer[1] |= 0x80;
                answer.Add((byte)Register(lines, "exception"));
            }
            else if (frame[1] == 0x10)
            {
                for (int i = 0; i < count; i++)
                {
                    SetRegister(lines, (start + i).ToString(), frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                }
                File.WriteAllLines(deviceFile, lines);
                answer.AddRange(new byte[] { frame[2], frame[3], frame[4], frame[5] });
            }
            else if (frame[1] == 0x11)
            {
                // byte count, run indicator (on), then registers 0 to 2
                answer.AddRange(new byte[] { 7, 0xFF });
                for (int i = 0; i < 3; i++)
                {
                    AddRegister(answer, Register(lines, i.ToString()));
                }
            }
            else
            {
                // illegal function
                answer[1] |= 0x80;
                answer.Add(1);
            }
            int crc = Crc(answer.ToArray(), answer.Count);
            answer.Add((byte)crc);
            answer.Add((byte)(crc >> 8));
            reply = answer.ToArray();
            return FT_STATUS.FT_OK;
        }

        private static void AddRegister(List<byte> answer, int value)
        {
            answer.Add((byte)(value >> 8));
            answer.Add((byte)value);
        }

        private static int FindLine(List<string> lines, string name)
        {
            return lines.FindIndex(l => l.Split('=')[0].Trim() == name);
        }

        private static int Register(List<string> lines, string name)
        {
            int index = FindLine(lines, name);
            int value = 0;
            if (index >= 0)
            {
                int.TryParse(lines[index].Substring(lines[index].IndexOf('=') + 1).Trim(), out value);
            }
            return value & 0xFFFF;
        }

        private static void SetRegister(List<string> lines, string name, int value)
        {
            int index = FindLine(lines, name);
            if (index >= 0)
            {
                lines[index] = name + "=" + value;
            }
            else
            {
                lines.Add(name + "=" + value);
            }
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) over the first length bytes.
        /// </summary>
        private static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
