using System;
using System.Text;

namespace DesktopReaderLibrary
{
    public static class Utils
    {
        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of message from start to its end.
        /// </summary>
        private static UInt16 Crc16(byte[] message, int start, int end)
        {
            UInt16 crc = 0xFFFF;
            for (int i = start; i < end; i++)
            {
                crc ^= message[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (UInt16)(((crc & 1) != 0) ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// CRC of all but the last two bytes of message, low byte in CRC[0], as a frame sends it.
        /// </summary>
        public static void GetCRC(byte[] message, ref byte[] CRC)
        {
            UInt16 crc = Crc16(message, 0, message.Length - 2);
            CRC[0] = (byte)crc;
            CRC[1] = (byte)(crc >> 8);
        }

        /// <summary>
        /// CRC of message from start to its end, as the number its two frame bytes (low byte
        /// first) read big-endian.
        /// </summary>
        public static UInt16 GetCRC(byte[] message, int start)
        {
            return ReverseBytes(Crc16(message, start, message.Length));
        }

        public static UInt16 ReverseBytes(UInt16 value)
        {
            return (UInt16)((value << 8) | (value >> 8));
        }

        public static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        public static string ByteArrayToHexString(byte[] data, int start, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = start; i < start + length; i++)
            {
                hex.Append(data[i].ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// The number in text, or defaultValue when text is not one.
        /// </summary>
        public static int ParseString(string text, int defaultValue)
        {
            int value;
            return int.TryParse(text, out value) ? value : defaultValue;
        }
    }
}
