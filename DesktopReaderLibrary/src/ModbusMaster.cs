/*
 * Drives a card reader over an FTDI USB serial adapter using Modbus RTU frames. Open finds the
 * adapter whose description matches the reader type, opens it, and sets the line to 19200 baud, 8
 * data bits, no parity and one stop bit, with a one-second read timeout. ReadHoldingRegisters,
 * WriteMultipleRegisters and ReportSlaveID each build a request with a CRC, write it, collect the
 * reply byte by byte through GetResponse, and check the CRC and the exception bit. They report
 * through modbusStatus and modbusCode rather than by throwing. Open must succeed first, since the
 * other calls use the device object it creates.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace DesktopReaderLibrary
{
    class ModbusMaster
    {


        /// <summary>
        /// Created by Open and set to null by Close; the request methods and IsDeviceConnected
        /// dereference it, so they need a prior Open.
        /// </summary>
        private FTD2XX_NET.FTDI myFtdiDevice;
        /// <summary>
        /// Filled by Open with the number of attached FTDI devices, and used to size the device
        /// info array.
        /// </summary>
        private UInt32 ftdiDeviceCount;
        // Status of the FTD2XX_NET.FTDI.FT_STATUS returned by various methods 
        private FTD2XX_NET.FTDI.FT_STATUS ftStatus;
        /// <summary>
        /// Text result of the most recent operation, overwritten by each request method; after a
        /// receive failure it holds GetResponse's message, prefixed with the operation name.
        /// </summary>
        public string modbusStatus = "Oh, nothing here ...";
        /// <summary>
        /// Set together with modbusStatus; after a reader exception reply it holds the raw
        /// exception byte cast to ReaderStatus.
        /// </summary>
        public ReaderStatus modbusCode = ReaderStatus.OK;

        /// <summary>
        /// Description that Open looks for, compared for exact equality with each FTDI device
        /// description.
        /// </summary>
        public String m_ReaderType = "NotDefine";
        public ModbusMaster()
        {
        }


        /// <summary>
        /// Returns true only when the driver accepts both values; the read timeout bounds each
        /// single-byte Read in GetResponse.
        /// </summary>
        public bool SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            ftStatus = myFtdiDevice.SetTimeouts(readTimeout, writeTimeout);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            return true;

        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when a device whose description equals ReaderType is found, opened and
        /// fully configured. Only the first match in driver order is tried. Any failed step returns
        /// false at once, and a device already opened stays open until the next Close or Open.
        /// </summary>
        public bool Open(String ReaderType)
        {
            m_ReaderType = ReaderType;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Opening FTDI devices for {0}", m_ReaderType);
            }
            // A device left open by an earlier Open is closed, not dropped with its handle
            Close();
            // Create new instance of the FTDI class
            myFtdiDevice = new FTD2XX_NET.FTDI();


            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            // Check status
            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                mDebug("Number of FTDI devices: " + ftdiDeviceCount.ToString());
            }
            else
            {
                mDebug("Failed to get number of devices (error " + ftStatus.ToString() + ")");
                return false;
            }

            // If no devices available, return
            if (ftdiDeviceCount == 0)
            {
                // Zero devices counts as failure, and no device list is requested.
                mDebug("Failed to get number of devices (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

            // Populate our device list
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);



            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                for (UInt32 i = 0; i < ftdiDeviceCount; i++)
                {
                    mDebug("Device Index: " + i.ToString());
                    mDebug("Flags: " + String.Format("{0:x}", ftdiDeviceList[i].Flags));
                    mDebug("Type: " + ftdiDeviceList[i].Type.ToString());
                    mDebug("ID: " + String.Format("{0:x}", ftdiDeviceList[i].ID));
                    mDebug("Location ID: " + String.Format("{0:x}", ftdiDeviceList[i].LocId));
                    mDebug("Serial Number: " + ftdiDeviceList[i].SerialNumber.ToString());
                    mDebug("Description: " + ftdiDeviceList[i].Description.ToString());
                    // Matching is by exact description text, so an adapter with any other
                    // description is skipped.
                    if ((ftdiDeviceList[i].Description.ToString() == m_ReaderType))
                    {
                        mDebug("We have found {0}!", m_ReaderType);
                        // Open by device serial number
                        ftStatus = myFtdiDevice.OpenBySerialNumber(ftdiDeviceList[i].SerialNumber);
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            mDebug("Failed to open device (error " + ftStatus.ToString() + ")");
                            myFtdiDevice.CyclePort();
                            return false;
                        }
                        // Line settings: 19200 baud here, then 8 data bits with one stop bit and
                        // no parity (the two zero arguments).
                        ftStatus = myFtdiDevice.SetBaudRate(19200);
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            mDebug("Failed to set Baud rate (error " + ftStatus.ToString() + ")");
                            return false;
                        }
                        ftStatus = myFtdiDevice.SetDataCharacteristics(8, 0, 0);
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            mDebug("Failed to set data characteristics (error " + ftStatus.ToString() + ")");
                            return false;
                        }
                        ftStatus = myFtdiDevice.InTransferSize(64);
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            mDebug("Failed to set InTransferSize (error " + ftStatus.ToString() + ")");
                            return false;
                        }

                        // A read timeout of 1000 ms and a write timeout of 0; the result of this
                        // last step decides what Open returns.
                        return SetTimeouts(1000, 0);
                    }
                    else
                    {
                        mDebug("Device was not {0}", m_ReaderType);
                    }
                }
                // Reached when no listed description matches; the method then returns false.
                mDebug("No device was recognized as {0}!", m_ReaderType);
            }
            else
            {
                mDebug("No available devices found!");
                return false;
            }

            return false;
        }


        /// <summary>
        /// Passes msg through string.Format even when args is empty, so a literal brace in a
        /// concatenated message must be doubled. The text is tagged with the file name and sent to
        /// the debug output and, when enabled, to NLog at debug level.
        /// </summary>
        void mDebug(string msg, params object[] args)
        {
            var msgfull = string.Format(msg, args);
            msgfull += "[ModbusM.cs]";
            Debug.WriteLine(msgfull);
            if (logger.IsDebugEnabled)
            {
                logger.Debug(msgfull);
            }
        }

        /// <summary>
        /// A successful serial-number query counts as the device still answering, and any driver
        /// error counts as disconnected. It needs the device object from Open, because Close sets
        /// it to null.
        /// </summary>
        public bool IsDeviceConnected()
        {
            string SerialNumber = "";
            ftStatus = myFtdiDevice.GetSerialNumber(out SerialNumber);
            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// Returns true only when an open device was closed. The driver's close status goes into
        /// ftStatus, and the device object is released whatever that status is.
        /// </summary>
        public bool Close()
        {
            if (myFtdiDevice != null && myFtdiDevice.IsOpen == true)
            {
                // Close the device
                ftStatus = myFtdiDevice.Close();
                myFtdiDevice = null;

                return true;
            }
            return false;
        }


        /// <summary>
        /// Fills the Modbus header: slave address, function code, then start and register count,
        /// each as a big-endian 16-bit value. For example, start 1001 (0x03E9) gives bytes 0x03 and
        /// 0xE9. Utils.GetCRC works on the array as it stands, and its result goes into the last
        /// two bytes. Any payload must therefore be in place before this call, and the array must
        /// be sized to the full frame.
        /// </summary>
        private void BuildMessage(byte address, byte type, UInt16 start, UInt16 registers, ref byte[] message)
        {
            byte[] CRC = new byte[2];

            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;


            Utils.GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }


        /// <summary>
        /// Compares the CRC computed from the buffer with the buffer's last two bytes, not with the
        /// bytes actually received, so the buffer must be sized to the expected reply.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte[] CRC = new byte[2];

            Utils.GetCRC(response, ref CRC);
            if (CRC[0] == response[response.Length - 2] &&
                CRC[1] == response[response.Length - 1]) { return true; }
            else { return false; }
        }


        /// <summary>
        /// Reads the reply one byte at a time until the buffer is full, with readcnt counting the
        /// bytes kept. A read that returns no bytes, or a driver error, stops early with
        /// modbusStatus and modbusCode set. A timeout after some bytes leaves readcnt above zero,
        /// so callers go on to the CRC check instead of taking their timeout branch.
        /// </summary>
        private void GetResponse(byte address, bool isEncripted, ref byte[] response, out UInt32 readcnt)
        {
            readcnt = 0;
            byte[] readBuffer_ = new byte[1];
            for (int i = 0; i < response.Length; i++)
            {
                // Bit 7 of the function byte marks a Modbus exception reply, which is five bytes
                // long (address, function, code and two CRC bytes), so reading stops there instead
                // of waiting for the full buffer.
                if ((i == 5) && Utils.IsBitSet(response[1], 7))
                    break;
                UInt32 numBytesRead = 0;

                // Each call waits at most the read timeout set in Open.
                ftStatus = myFtdiDevice.Read(readBuffer_, 1, ref numBytesRead);
                if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    if (numBytesRead > 0)
                    {
                        response[i] = readBuffer_[0];
                        readcnt++;
                    }
                    else
                    {
                        modbusStatus = "Timeout error!";
                        modbusCode = ReaderStatus.SERIAL_TIMEOUT_ERROR;
                        return;
                    }
                }
                else
                {
                    mDebug("Error has occoured! " + ftStatus.ToString());
                    modbusStatus = "Error " + ftStatus.ToString();
                    modbusCode = ReaderStatus.SERIAL_CONNECTION_ERROR;
                    return;
                }
                // Checking address
                if ((i == 0) && (response[i] != address))
                {
                    i--;
                    readcnt--;
                }
            }
        }

        /// <summary>
        /// Sends function 0x11 and copies three 16-bit words from the reply into values, so values
        /// needs at least three elements. Returns false with the status set when the port is
        /// closed, no reply arrives, the reader answers with an exception, or the CRC does not
        /// match.
        /// </summary>
        public bool ReportSlaveID(byte address, ref UInt16[] values)
        {
            string msg = "ReportSlaveID [@" + address.ToString() + "]";
            if (myFtdiDevice.IsOpen == true)
            {
                TimeSpan exTime;


                // Clears only the receive buffer, so stale bytes are not read as this reply.
                myFtdiDevice.Purge(1);
                // A four-byte request: address, function code, and a two-byte CRC over the first
                // two bytes.
                byte[] message = new byte[4];
                message[0] = address;
                message[1] = 0x11;

                byte[] temp = new byte[2];
                Buffer.BlockCopy(message, 0, temp, 0, 2);
                // The CRC byte order comes from Utils.ReverseBytes together with BitConverter,
                // which follows the machine's byte order.
                Buffer.BlockCopy(BitConverter.GetBytes((Utils.ReverseBytes(Utils.GetCRC(temp, 0)))), 0, message, 2, 2);
                // A fixed 12-byte buffer for the reader's reply to this request.
                byte[] response = new byte[7 + 5];

                try
                {
                    DateTime st = DateTime.Now;
                    uint bytesread = 0;
                    uint byteswrites = 0;
                    myFtdiDevice.Write(message, message.Length, ref byteswrites);
                    GetResponse(address, false, ref response, out bytesread);
                    exTime = DateTime.Now - st;
                    // Zero bytes means GetResponse stopped on its first read. Its message is kept
                    // and prefixed, but the code becomes SERIAL_TIMEOUT_ERROR even when the cause
                    // was a driver error.
                    if (bytesread == 0)
                    {
                        modbusStatus = msg + ": " + modbusStatus;
                        modbusCode = ReaderStatus.SERIAL_TIMEOUT_ERROR;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    modbusStatus = msg + ": " + e.Message;
                    modbusCode = ReaderStatus.SERIAL_INTERNAL_ERROR;
                    return false;
                }

                if (CheckResponse(response) == true)
                {
                    if (Utils.IsBitSet(response[1], 7))
                    {
                        modbusStatus = msg + ": " + modbusErrorToString(response[2]);
                        modbusCode = (ReaderStatus)response[2];
                        // Seconds times 1000 plus Milliseconds equals the total milliseconds only
                        // for durations under a minute.
                        modbusStatus += " (" + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms)";
                        return false;
                    }
                    else
                    {
                        modbusStatus = msg + ":  OK";
                        modbusCode = ReaderStatus.OK;
                        modbusStatus = msg + ": Done in " + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms.";
                        // Words come from bytes 4-5, 6-7 and 8-9, high byte first; for example,
                        // bytes 0x01 and 0x2C give 300.
                        for (int i = 0; i < 3; i++)
                        {
                            values[i] = response[i * 2 + 4];
                            values[i] <<= 8;
                            values[i] += response[i * 2 + 5];
                        }
                        return true;
                    }
                }
                else
                {
                    modbusStatus = msg + ": CRC error";
                    modbusCode = ReaderStatus.SERIAL_CRC_ERROR;
                    return false;
                }
            }
            else
            {
                modbusStatus = msg + ": Device port not open";
                modbusCode = ReaderStatus.SERIAL_CONNECTION_ERROR;
                return false;
            }
        }

        /// <summary>
        /// Sends function 0x10 to write registers from start. values must hold at least registers
        /// entries, and registers must be at most 127 so the byte count at index 6 fits in one
        /// byte. An 8-byte reply is read back.
        /// </summary>
        public bool WriteMultipleRegisters(byte address, UInt16 start, UInt16 registers, UInt16[] values)
        {
            string msg = "WriteMultipleRegisters";
            if (myFtdiDevice.IsOpen == true)
            {
                TimeSpan exTime;
 
                var numBytesAvailable = 0U;

                // Polls every 10 ms until the driver's transmit queue is empty, because the purge
                // below would otherwise drop bytes of an earlier request still being sent.
                myFtdiDevice.GetTxBytesWaiting(ref numBytesAvailable);

                while (numBytesAvailable > 0)
                {
                    System.Threading.Thread.Sleep(10);
                    myFtdiDevice.GetTxBytesWaiting(ref numBytesAvailable);
                }
                // Clears both the transmit and receive buffers, so leftover bytes cannot be read
                // as this reply.
                myFtdiDevice.Purge(3);
                // The frame is 6 header bytes, 1 byte count, 2 bytes per register and 2 CRC bytes.
                // For 3 registers that is 15 bytes, with the count 6 at index 6, data at 7-12 and
                // the CRC at 13-14.
                byte[] message = new byte[9 + 2 * registers];
                byte[] response = new byte[8];

                message[6] = (byte)(registers * 2);
                for (int i = 0; i < registers; i++)
                {
                    message[7 + 2 * i] = (byte)(values[i] >> 8);
                    message[8 + 2 * i] = (byte)values[i];
                }
                // Called after the payload is written, so the CRC covers it.
                BuildMessage(address, 0x10, start, registers, ref message);
                try
                {
                    
                    DateTime st = DateTime.Now;
                    uint bytesread = 0;
                    uint byteswrites = 0;

                    var sw = Stopwatch.StartNew();
                    // This local hides the ftStatus field, so the write status is only logged, and
                    // the reply is still awaited after a failed write.
                    var ftStatus = myFtdiDevice.Write(message, message.Length, ref byteswrites);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        mDebug("Failed to write data to reader: " + Utils.ByteArrayToHexString(message, 0, 7) + " " + ftStatus.ToString());
                    }
                    GetResponse(address, false, ref response, out bytesread);
                    sw.Stop();
                    mDebug(">>> Writing data to reader: {0}ms (register {1}, length {2} bytes \n >>>>>> header:{3}", sw.Elapsed.TotalMilliseconds, start, message.Length, Utils.ByteArrayToHexString(message, 0, 7));
                    exTime = DateTime.Now - st;
                    if (bytesread == 0)
                    {
                        modbusStatus = msg + ": " + modbusStatus;
                        modbusCode = ReaderStatus.SERIAL_TIMEOUT_ERROR;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    modbusStatus = msg + ": " + e.Message;
                    modbusCode = ReaderStatus.SERIAL_INTERNAL_ERROR;
                    return false;
                }

                if (CheckResponse(response) == true)
                {
                    if (Utils.IsBitSet(response[1], 7))
                    {
                        modbusStatus = msg + ": Write error: " + modbusErrorToString(response[2]);
                        modbusCode = (ReaderStatus)response[2];
                        modbusStatus += " (" + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms)";
                        return false;
                    }
                    else
                    {
                        modbusStatus = msg + ": Write successful";
                        modbusCode = ReaderStatus.OK;
                        modbusStatus = msg + ": Done in " + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms.";
                        return true;
                    }
                }
                else
                {
                    modbusStatus = msg + ": CRC error";
                    modbusCode = ReaderStatus.SERIAL_CRC_ERROR;
                    return false;
                }
            }
            else
            {
                modbusStatus = msg + ": Serial device not open";
                modbusCode = ReaderStatus.SERIAL_CONNECTION_ERROR;
                return false;
            }
        }

        /// <summary>
        /// Names the reader's own codes 20 to 34; any other byte, for example 2, gives "CODE: 2".
        /// </summary>
        private string modbusErrorToString(byte code)
        {
            switch (code)
            {
                case 20: return "MCARD_NO_ERROR";
                case 21: return "MCARD_AUTH_FAILED";
                case 22: return "MCARD_READ_FAILED";
                case 23: return "MCARD_WRITE_FAILED";
                case 24: return "MCARD_SECTOR_ERROR";
                case 25: return "MCARD_PN512_ERROR";
                case 26: return "MCARD_NO_CARD";
                case 27: return "MCARD_DESELECT_FAILED";
                case 28: return "MCARD_SELECT_FAILED";
                case 29: return "MCARD_TIMEOUT_ERROR";
                case 30: return "MCARD_NO_SUPPORT";
                case 31: return "MCARD_CARD_MISMATCH";
                case 32: return "MCARD_INVALID_PARAMETERS";
                case 33: return "MCARD_OTHER_ERROR";
                case 34: return "MCARD_AID_ERROR";
                default: return "CODE: " + code.ToString();
            }
        }

        /// <summary>
        /// Sends function 0x03 for registers words from start and, on success, fills values with
        /// one 16-bit word per register, high byte first. values must hold at least registers
        /// entries.
        /// </summary>
        public bool ReadHoldingRegisters(byte address, UInt16 start, UInt16 registers, ref UInt16[] values)
        {
            var msg = "ReadHoldingRegisters [@" + address.ToString() + ", reg " + start.ToString() + "]";

            if (myFtdiDevice.IsOpen == true)
            {

                TimeSpan exTime;

                var numBytesAvailable = 0U;

                myFtdiDevice.GetTxBytesWaiting(ref numBytesAvailable);

                while (numBytesAvailable > 0)
                {
                    System.Threading.Thread.Sleep(10);
                    myFtdiDevice.GetTxBytesWaiting(ref numBytesAvailable);
                }
                myFtdiDevice.Purge(3);
                // The request is the 6-byte header plus the CRC. The reply is address, function,
                // byte count, 2 bytes per register and 2 CRC bytes, so 2 registers give 9 bytes.
                byte[] message = new byte[8];
                byte[] response = new byte[5 + 2 * registers];
                BuildMessage(address, 0x03, start, registers, ref message);
                // Declared outside the try so the catch can report how many bytes arrived.
                UInt32 bytesread = 0;
                try
                {
                    DateTime st = DateTime.Now;
                    uint byteswrites = 0;
                    var sw = Stopwatch.StartNew();
                    myFtdiDevice.Write(message, message.Length, ref byteswrites);
                    GetResponse(address, false, ref response, out bytesread);
                    sw.Stop();
                    // Timing is not logged for registers 1 and 1001.
                    if (start != 1001 && start != 1)
                    {
                        mDebug("<<< Reading data from reader: {0} ms (register {1}, read length {2} bytes)", sw.Elapsed.TotalMilliseconds, start, bytesread);
                    }
                    exTime = DateTime.Now - st;
                    if (bytesread == 0)
                    {
                        modbusStatus = msg + ": " + modbusStatus;
                        modbusCode = ReaderStatus.SERIAL_TIMEOUT_ERROR;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    modbusStatus = msg + ": Error in read event: " + e.Message + " (received " + bytesread + " bytes) ";
                    modbusCode = ReaderStatus.SERIAL_INTERNAL_ERROR;
                    return false;
                }
                if (CheckResponse(response) == true)
                {
                    if (Utils.IsBitSet(response[1], 7))
                    {
                        modbusStatus = msg + ": Read error: " + modbusErrorToString(response[2]);
                        modbusCode = (ReaderStatus)response[2];
                        modbusStatus += " (" + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms)";
                        return false;
                    }
                    else
                    {
                        // (Length - 5) / 2 gives back the register count, and data starts at byte
                        // 3, after the byte count, which is not checked. For 2 registers the words
                        // come from bytes 3-4 and 5-6.
                        for (int i = 0; i < (response.Length - 5) / 2; i++)
                        {
                            values[i] = response[2 * i + 3];
                            values[i] <<= 8;
                            values[i] += response[2 * i + 4];
                        }
                        modbusStatus = msg + ": Read successful";
                        modbusCode = ReaderStatus.OK;
                        modbusStatus = msg + ": Done in " + (exTime.Seconds * 1000 + exTime.Milliseconds).ToString() + " ms.";
                        return true;
                    }
                }
                else
                {
                    modbusStatus = msg + ": CRC error";
                    modbusCode = ReaderStatus.SERIAL_CRC_ERROR;
                    return false;
                }

            }
            else
            {
                modbusStatus = msg + ": Serial port not open";
                modbusCode = ReaderStatus.SERIAL_CONNECTION_ERROR;
                return false;
            }
        }
    }
}
