using System;

namespace DesktopReaderLibrary
{
    /// <summary>
    /// The USB receiver of remote keys. Its ID block is polled; a key press stays in it until the
    /// host clears the block, so that one press is reported once.
    ///
    /// Register map (the ID block, ID_BLOCK_LENGTH registers a slot from 1001 on):
    ///   1001      key pressed: 0 none, else a key press waits to be read
    ///   1002      TPK number of the key
    ///   1003      sequence number of the press
    ///   1004      ID length in bytes; 1005..1008 the ID, two bytes a register, high byte first
    /// </summary>
    public class EroneReceiver : ModbusDevice
    {
        private const UInt16 REG_ID_BLOCK = 1001;
        private const int ID_BLOCK_LENGTH = 8;

        private Card lastCard = new Card();

        /// <summary>
        /// Reads the ID block; a waiting key press fills card (and GetLastCard), sets isNewKey
        /// and is cleared. MissingReader when the receiver does not answer.
        /// </summary>
        public EroneReceiverStatus IDPull(out bool isNewKey, ref Card card)
        {
            isNewKey = false;
            UInt16[] values = new UInt16[ID_BLOCK_LENGTH];
            if (Read(REG_ID_BLOCK, values) != ReaderStatus.OK)
            {
                return EroneReceiverStatus.MissingReader;
            }
            if (values[0] != 0)
            {
                int length = Math.Min((int)values[3], 8);
                card.UID = Utils.ByteArrayToHexString(RegistersToBytes(values, 4, length), 0, length);
                card.EroneTpkNumber = (byte)values[1];
                card.SeqNumber = values[2].ToString();
                lastCard = card;
                isNewKey = true;
                ClearCardRegister(0);
            }
            return EroneReceiverStatus.OK;
        }

        /// <summary>
        /// Clears ID slot number slot of the receiver.
        /// </summary>
        public ReaderStatus ClearCardRegister(int slot)
        {
            return Write((UInt16)(REG_ID_BLOCK + slot * ID_BLOCK_LENGTH), 0);
        }

        public Card GetLastCard()
        {
            return lastCard;
        }
    }
}
