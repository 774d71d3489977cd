/*
 * Maps each ReaderStatus value to a display text taken from the Errors class. A value with no case
 * here falls back to its enum name, with underscores turned into spaces.
 */
using System;

namespace DesktopReaderLibrary
{
    public static class ReaderStatusDescription
    {
        /// <summary>
        /// ReaderStatus already has an instance ToString, so a call written as status.ToString()
        /// binds to Enum.ToString instead of this method. This method must be called as
        /// ReaderStatusDescription.ToString(status).
        /// </summary>
        public static string ToString(this ReaderStatus status)
        {
            switch (status)
            {
                case ReaderStatus.NO_CARD_ERROR: return Errors.NoCardError;
                case ReaderStatus.AID_ERROR: return Errors.AidError;
                case ReaderStatus.AUTH_ERROR: return Errors.AuthError;
                case ReaderStatus.CARD_MISMATCH: return Errors.CardMismatchError;
                case ReaderStatus.DESELECT_ERROR: return Errors.DeselectError;
                case ReaderStatus.NO_SUPPORT_ERROR: return Errors.NoSupportError;
                case ReaderStatus.OK: return Errors.OK;
                case ReaderStatus.OTHER_ERROR: return Errors.OtherError;
                case ReaderStatus.PARAMETERS_ERROR: return Errors.ParametersError;
                case ReaderStatus.PN512_ERROR: return Errors.PN512Error;
                case ReaderStatus.READ_ERROR: return Errors.ReadError;
                case ReaderStatus.SECTOR_ERROR: return Errors.SectorError;
                case ReaderStatus.SELECT_ERROR: return Errors.SelectError;
                case ReaderStatus.SERIAL_CONNECTION_ERROR: return Errors.SerialConnectionError;
                case ReaderStatus.SERIAL_CRC_ERROR: return Errors.SerialCRCError;
                case ReaderStatus.SERIAL_INTERNAL_ERROR: return Errors.SerialInternalError;
                case ReaderStatus.SERIAL_TIMEOUT_ERROR: return Errors.SerialTimeoutError;
                case ReaderStatus.TIMEOUT_ERROR: return Errors.Timeout;
                case ReaderStatus.WRITE_ERROR: return Errors.WriteError;

                case ReaderStatus.NOT_CONFIGURATION_CARD: return Errors.NotConfigurationCard;
                case ReaderStatus.NO_PENDING_OPERATION: return Errors.NoPendingOperation;
                case ReaderStatus.NO_PENDING_CONFIG_CARD: return Errors.NoPendingConfigurationCardError;
                // This call is Enum.ToString, which gives the member name, or the number for a
                // value with no member; a name such as A_B becomes "A B".
                default: return status.ToString().Replace("_", " ");
            }
        }
    }
}
