using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DesktopReaderLibrary
{
    /// <summary>
    /// The USB desktop card reader. Every call is a Modbus read or write of its holding registers;
    /// the reader acknowledges a command with its Modbus reply, and a failed card operation is its
    /// exception reply, handed back as the ReaderStatus of the code.
    ///
    /// Register map:
    ///   0         reader type: 1 MIFARE/DESFire reader, 2 prox reader (Report Slave ID register 0)
    ///   1         card status, polled: 0 no card, else the CARD_* flags of the card on the reader;
    ///             the host writes 0 when it has read the card
    ///   2         firmware version (Report Slave ID register 2)
    ///   3         mode: 1 card number to the active window, 0 central; 4 system key length
    ///   5         UID length in bytes; 6..10 the UID, two bytes a register, high byte first
    ///   11..15    buzzer: led, on time, off time, pause, repeat
    ///   20..97    command: 20 command (CMD_*), 21 file, 22 offset of this data chunk, 23 options
    ///             (OPT_*), 24 key length in bytes, 25..32 key, 33 data length, 34..97 data
    ///   100..115  answer of the last command: locker lock ID (100..101), or DoorApp device name
    ///             (100..107) and token (108..115)
    ///   200..     key list: slot n at 200 + 12 n: kind (KEY_*), key ID, length in bytes, the key;
    ///             kind 0 ends the list
    ///   500..506  bootloader state (BootloaderData); 510 page number, 511..542 the page
    /// </summary>
    public class Reader : ModbusDevice
    {
        private const UInt16 REG_CARD_STATUS = 1;
        private const UInt16 REG_MODE = 3;
        private const UInt16 REG_BUZZER = 11;
        private const UInt16 REG_COMMAND = 20;
        private const UInt16 REG_ANSWER = 100;
        private const UInt16 REG_KEYS = 200;
        private const UInt16 REG_BOOTLOADER = 500;
        private const UInt16 REG_PAGE = 510;

        private const int TYPE_PROX = 2;

        private const int CARD_PRESENT = 1;
        private const int CARD_DESFIRE = 2;
        private const int CARD_LOCKED = 4;
        private const int CARD_AUTHENTICATED = 8;
        private const int CARD_DOORAPP = 16;
        private const int CARD_UNPERSONALIZED_DOORAPP = 32;

        private const UInt16 CMD_CLEAR_SEGMENT = 1;
        private const UInt16 CMD_WRITE = 2;
        private const UInt16 CMD_CHANGE_PICC = 3;
        private const UInt16 CMD_CREATE_APPLICATION = 4;
        private const UInt16 CMD_LOCKER_READ_ID = 5;
        private const UInt16 CMD_READ_DOORAPP = 6;
        private const UInt16 CMD_UPGRADE = 7;

        private const int OPT_DESFIRE = 1;
        private const int OPT_CHANGE_PICC = 2;

        private const UInt16 KEY_DEFAULT_AUTH = 1;
        private const UInt16 KEY_AUTH = 2;
        private const UInt16 KEY_PICC = 3;
        private const UInt16 KEY_CUSTOM_AUTH = 4;
        private const UInt16 KEY_CUSTOM_PICC = 5;

        private const int KEY_SIZE = 16;
        private const int CHUNK_SIZE = 128;
        private const int PAGE_SIZE = 64;

        private Card lastCard = new Card();

        public bool IsProxReader { get; private set; }
        public int ReaderFWVersion { get; private set; }
        public bool Upgrade { get; set; }
        public string UpgradeBinPath { get; set; }

        public override bool Connect(string type)
        {
            return base.Connect(type) && GetTypeAndFirmware();
        }

        public bool GetTypeAndFirmware()
        {
            UInt16[] values = new UInt16[3];
            if (ReportSlaveID(values) != ReaderStatus.OK)
            {
                return false;
            }
            IsProxReader = values[0] == TYPE_PROX;
            ReaderFWVersion = values[2];
            mDebug("Reader type {0}, firmware {1}", values[0], values[2]);
            return true;
        }

        public ReaderStatus SendInitialSettings(bool sendCardToApp, OfflineKeys keys)
        {
            return Write(REG_MODE, (UInt16)(sendCardToApp ? 1 : 0), (UInt16)keys.SystemKeyLength);
        }

        public ReaderStatus SetKeyList(ref OfflineKeys keys)
        {
            var list = new List<Tuple<UInt16, int, string>>();
            list.Add(Tuple.Create(KEY_DEFAULT_AUTH, 0, keys.DefaultOfflineAuthKey));
            list.Add(Tuple.Create(KEY_AUTH, 0, keys.OfflineAuthKey));
            list.Add(Tuple.Create(KEY_PICC, 0, keys.PiccKey));
            foreach (var key in keys.CustomAuthKeys)
            {
                list.Add(Tuple.Create(KEY_CUSTOM_AUTH, key.Key, key.Value));
            }
            foreach (var key in keys.CustomPiccKeys)
            {
                list.Add(Tuple.Create(KEY_CUSTOM_PICC, key.Key, key.Value));
            }
            list.Add(Tuple.Create((UInt16)0, 0, ""));

            ReaderStatus status = ReaderStatus.OK;
            for (int i = 0; i < list.Count && status == ReaderStatus.OK; i++)
            {
                byte[] key;
                if (!HexToBytes(list[i].Item3, KEY_SIZE, out key))
                {
                    return ReaderStatus.PARAMETERS_ERROR;
                }
                UInt16[] values = new UInt16[11];
                values[0] = list[i].Item1;
                values[1] = (UInt16)list[i].Item2;
                values[2] = (UInt16)key.Length;
                PutBytes(key, 0, key.Length, values, 3);
                status = Write((UInt16)(REG_KEYS + 12 * i), values);
            }
            return status;
        }

        public bool CheckCard()
        {
            UInt16[] values = new UInt16[1];
            return Read(REG_CARD_STATUS, values) == ReaderStatus.OK && (values[0] & CARD_PRESENT) != 0;
        }

        /// <summary>
        /// Reads the card on the reader into card (and GetLastCard), then acknowledges it, so that
        /// one card is reported once.
        /// </summary>
        public ReaderStatus ReadCard(out Card card)
        {
            card = new Card();
            UInt16[] values = new UInt16[10];
            ReaderStatus status = Read(REG_CARD_STATUS, values);
            if (status != ReaderStatus.OK)
            {
                return status;
            }
            int flags = values[0];
            card.DesfireCard = (flags & CARD_DESFIRE) != 0;
            card.DesfireLocked = (flags & CARD_LOCKED) != 0;
            card.Authenticated = (flags & CARD_AUTHENTICATED) != 0;
            card.DoorApp = (flags & CARD_DOORAPP) != 0;
            card.UnpersionalizedDoorApp = (flags & CARD_UNPERSONALIZED_DOORAPP) != 0;
            int length = Math.Min((int)values[4], 10);
            card.UID = Utils.ByteArrayToHexString(RegistersToBytes(values, 5, length), 0, length);
            lastCard = card;
            mDebug("Card {0}, flags {1}", card.UID, flags);
            return Write(REG_CARD_STATUS, 0);
        }

        public Card GetLastCard()
        {
            return lastCard;
        }

        public ReaderStatus ReadDoorAppInfo()
        {
            UInt16[] values = new UInt16[16];
            ReaderStatus status = Query(CMD_READ_DOORAPP, values);
            if (status == ReaderStatus.OK)
            {
                byte[] info = RegistersToBytes(values, 0, 32);
                lastCard.DoorAppDeviceName = Utils.ByteArrayToHexString(info, 0, 16);
                lastCard.DoorAppToken = Utils.ByteArrayToHexString(info, 16, 16);
            }
            return status;
        }

        public ReaderStatus ChangePICC(string piccKey)
        {
            ReaderStatus status = Command(CMD_CHANGE_PICC, 0, OPT_DESFIRE, piccKey, "");
            if (status == ReaderStatus.OK)
            {
                lastCard.DesfireLocked = true;
            }
            return status;
        }

        public ReaderStatus ClearProjectSegment(int fileID, string key, bool desfire)
        {
            return Command(CMD_CLEAR_SEGMENT, fileID, desfire ? OPT_DESFIRE : 0, key, "");
        }

        public ReaderStatus WriteCodeSegment(string buffer, int fileID, string key, bool desfire)
        {
            return Command(CMD_WRITE, fileID, desfire ? OPT_DESFIRE : 0, key, buffer);
        }

        /// <summary>
        /// Writes to the card what the central's data asks: WriteBuffer into WriteAddress, with the
        /// key KeyID; a WriteAddress of -1, or none, writes nothing.
        /// </summary>
        public ReaderStatus CardOperation(CardType type, Dictionary<string, string> data, OfflineKeys keys, Card card)
        {
            string address, buffer, keyID;
            if (!data.TryGetValue("WriteAddress", out address) || address == "-1")
            {
                return ReaderStatus.OK;
            }
            data.TryGetValue("WriteBuffer", out buffer);
            data.TryGetValue("KeyID", out keyID);
            mDebug("{0} {1}: writing address {2}", type, card.UID, address);
            return Command(CMD_WRITE, Utils.ParseString(address, 0), card.DesfireCard ? OPT_DESFIRE : 0,
                keys.GetAuthKey(Utils.ParseString(keyID, 0)), buffer ?? "");
        }

        public ReaderStatus CreateDesfireApplication(OfflineKeys keys, bool changePICC)
        {
            return Command(CMD_CREATE_APPLICATION, 0, OPT_DESFIRE | (changePICC ? OPT_CHANGE_PICC : 0),
                keys.OfflineAuthKey, changePICC ? keys.PiccKey : "");
        }

        public ReaderStatus LockerLock_ReadID(ref int id)
        {
            UInt16[] values = new UInt16[2];
            ReaderStatus status = Query(CMD_LOCKER_READ_ID, values);
            if (status == ReaderStatus.OK)
            {
                id = values[0] << 16 | values[1];
            }
            return status;
        }

        public ReaderStatus Buzzzz(int led, int onTime, int offTime, int pause, int repeat)
        {
            return Write(REG_BUZZER, (UInt16)led, (UInt16)onTime, (UInt16)offTime, (UInt16)pause, (UInt16)repeat);
        }

        public ReaderStatus BuzzOK()
        {
            return Buzzzz(4, 4, 4, 0, 3);
        }

        public ReaderStatus BuzzERROR()
        {
            return Buzzzz(6, 0, 1, 0, 1);
        }

        /// <summary>
        /// Sends the image at UpgradeBinPath through the bootloader a page at a time, and stops at
        /// the first page whose bootloader state is not 0.
        /// </summary>
        public ReaderStatus UpgradeReader()
        {
            Upgrade = false;
            byte[] image;
            try
            {
                image = File.ReadAllBytes(UpgradeBinPath);
            }
            catch (Exception e)
            {
                mError("Upgrade image {0}: {1}", UpgradeBinPath, e.Message);
                return ReaderStatus.PARAMETERS_ERROR;
            }
            int pages = (image.Length + PAGE_SIZE - 1) / PAGE_SIZE;
            ReaderStatus status = Command(CMD_UPGRADE, pages, 0, "", "");
            BootloaderData bootloader = new BootloaderData();
            for (int page = 0; page < pages && status == ReaderStatus.OK; page++)
            {
                UInt16[] values = new UInt16[1 + PAGE_SIZE / 2];
                values[0] = (UInt16)page;
                PutBytes(image, page * PAGE_SIZE, Math.Min(PAGE_SIZE, image.Length - page * PAGE_SIZE), values, 1);
                status = Write(REG_PAGE, values);
                UInt16[] state = new UInt16[7];
                if (status == ReaderStatus.OK)
                {
                    status = Read(REG_BOOTLOADER, state);
                }
                if (status == ReaderStatus.OK)
                {
                    bootloader.Update(state);
                    if (bootloader.Status != 0)
                    {
                        mError("Bootloader state {0} at page {1} of {2}", bootloader.Status, page + 1, pages);
                        status = ReaderStatus.OTHER_ERROR;
                    }
                }
            }
            mDebug("Upgrade with {0} ({1} bytes): {2}", UpgradeBinPath, image.Length, status);
            return status;
        }

        /// <summary>
        /// Runs a command that answers in the answer registers, and reads them into values.
        /// </summary>
        private ReaderStatus Query(UInt16 command, UInt16[] values)
        {
            ReaderStatus status = Command(command, 0, lastCard.DesfireCard ? OPT_DESFIRE : 0, "", "");
            return status == ReaderStatus.OK ? Read(REG_ANSWER, values) : status;
        }

        /// <summary>
        /// Writes a command with its key and data (both hex text) into the command registers, the
        /// data in chunks of CHUNK_SIZE bytes.
        /// </summary>
        private ReaderStatus Command(UInt16 command, int file, int options, string key, string data)
        {
            byte[] keyBytes, dataBytes;
            if (!HexToBytes(key, KEY_SIZE, out keyBytes) || !HexToBytes(data, int.MaxValue, out dataBytes))
            {
                mError("Command {0}: the key or the data is not hex text, or the key is longer than {1} bytes", command, KEY_SIZE);
                return ReaderStatus.PARAMETERS_ERROR;
            }
            ReaderStatus status = ReaderStatus.OK;
            for (int offset = 0; status == ReaderStatus.OK && (offset == 0 || offset < dataBytes.Length); offset += CHUNK_SIZE)
            {
                int length = Math.Min(CHUNK_SIZE, dataBytes.Length - offset);
                UInt16[] values = new UInt16[14 + (length + 1) / 2];
                values[0] = command;
                values[1] = (UInt16)file;
                values[2] = (UInt16)offset;
                values[3] = (UInt16)options;
                values[4] = (UInt16)keyBytes.Length;
                PutBytes(keyBytes, 0, keyBytes.Length, values, 5);
                values[13] = (UInt16)length;
                PutBytes(dataBytes, offset, length, values, 14);
                status = Write(REG_COMMAND, values);
            }
            return status;
        }

        /// <summary>
        /// Hex text as bytes; false when it is not hex text of at most maxBytes bytes.
        /// </summary>
        private static bool HexToBytes(string hex, int maxBytes, out byte[] bytes)
        {
            hex = hex ?? "";
            bytes = new byte[hex.Length / 2];
            if (hex.Length % 2 != 0 || bytes.Length > maxBytes || !hex.All(Uri.IsHexDigit))
            {
                return false;
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return true;
        }

        /// <summary>
        /// length bytes of bytes from offset into registers from registers[start], high byte first.
        /// </summary>
        private static void PutBytes(byte[] bytes, int offset, int length, UInt16[] registers, int start)
        {
            for (int i = 0; i < length; i++)
            {
                registers[start + i / 2] |= (UInt16)(bytes[offset + i] << ((i % 2 == 0) ? 8 : 0));
            }
        }
    }
}
