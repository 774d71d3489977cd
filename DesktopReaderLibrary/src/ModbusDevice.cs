using System;
using System.Diagnostics;
using NLog;

namespace DesktopReaderLibrary
{
    /// <summary>
    /// One USB device spoken to through ModbusMaster at slave address 1: opening it by its
    /// description, and reading and writing its holding registers. A device error comes back as
    /// the ReaderStatus of its exception code.
    /// </summary>
    public abstract class ModbusDevice
    {
        protected const byte ADDRESS = 1;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        private ModbusMaster modbus = new ModbusMaster();
        private string deviceType = "";

        public virtual bool Connect(string type)
        {
            deviceType = type;
            return modbus.Open(type);
        }

        public void Disconnect()
        {
            modbus.Close();
        }

        /// <summary>
        /// True while the device answers; otherwise it is opened again.
        /// </summary>
        public bool IsReaderConnected()
        {
            return modbus.IsDeviceConnected() || Connect(deviceType);
        }

        protected ReaderStatus ReportSlaveID(UInt16[] values)
        {
            return modbus.ReportSlaveID(ADDRESS, ref values) ? ReaderStatus.OK : Failed();
        }

        protected ReaderStatus Read(UInt16 start, UInt16[] values)
        {
            return modbus.ReadHoldingRegisters(ADDRESS, start, (UInt16)values.Length, ref values) ? ReaderStatus.OK : Failed();
        }

        protected ReaderStatus Write(UInt16 start, params UInt16[] values)
        {
            return modbus.WriteMultipleRegisters(ADDRESS, start, (UInt16)values.Length, values) ? ReaderStatus.OK : Failed();
        }

        private ReaderStatus Failed()
        {
            mError("{0}: {1}", deviceType, modbus.modbusStatus);
            return modbus.modbusCode;
        }

        /// <summary>
        /// Registers as bytes, high byte first, from registers[start] on.
        /// </summary>
        protected static byte[] RegistersToBytes(UInt16[] registers, int start, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = (byte)(registers[start + i / 2] >> ((i % 2 == 0) ? 8 : 0));
            }
            return bytes;
        }

        protected void mDebug(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            Debug.WriteLine("[" + deviceType + "] " + formatted);
            if (logger.IsDebugEnabled)
            {
                logger.Debug(formatted);
            }
        }

        protected void mError(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            Debug.WriteLine("[" + deviceType + "] ERROR: " + formatted);
            if (logger.IsErrorEnabled)
            {
                logger.Error(formatted);
            }
        }
    }
}
