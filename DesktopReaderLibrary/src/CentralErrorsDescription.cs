/*
 * Turns a CentralStatus value into readable text. A few statuses map to fixed CentralErrors
 * strings, and every other value is built from its enum name.
 */
using System;
using System.Globalization;

namespace DesktopReaderLibrary
{
    public static class CentralErrorsDescription
    {
        /// <summary>
        /// Because enums already have an instance ToString, a call written as status.ToString()
        /// binds to that instance method and never reaches this extension. This method only runs
        /// when called as CentralErrorsDescription.ToString(status), and the status.ToString()
        /// inside it is the enum's own method, not a recursive call.
        /// </summary>
        public static string ToString(this CentralStatus status)
        {
            // A fixed en-US TextInfo keeps the title-casing rules the same whatever the machine's
            // current culture is.
            TextInfo myTI = new CultureInfo("en-US", false).TextInfo;

            switch (status)
            {
                case CentralStatus.INVALID_CENTRAL_RESPONSE:
                    return CentralErrors.InvalidCentralResponse;
                case CentralStatus.INCOMPATIBLE_CENTRAL_FIRMWARE:
                    return CentralErrors.IncompatibleCentralFirmware;
                case CentralStatus.ANY_CARD_ERROR:
                    return CentralErrors.AnyCardError;
                case CentralStatus.INTERNAL_ERROR:
                    return CentralErrors.InternalError;
                case CentralStatus.TIMEOUT:
                    return CentralErrors.Timeout;
                default:
                    {
                        /* 
                         * default returns only the string of the enum: 
                         * "invalid internal events memory" => "Invalid Internal Events Memory"
                         */

                        return myTI.ToTitleCase(status.ToString().Replace("_", " ").ToLower());
                    }
            }
        }
    }
}
