namespace DesktopReaderLibrary
{
    /// <summary>
    /// Outcome of a reader call. 20 to 34 are the reader's own Modbus exception codes, which
    /// ModbusMaster casts straight to this type.
    /// </summary>
    public enum ReaderStatus
    {
        OK = 20,
        AUTH_ERROR = 21,
        AUTH_FAILED = AUTH_ERROR,
        READ_ERROR = 22,
        WRITE_ERROR = 23,
        SECTOR_ERROR = 24,
        PN512_ERROR = 25,
        NO_CARD_ERROR = 26,
        DESELECT_ERROR = 27,
        SELECT_ERROR = 28,
        TIMEOUT_ERROR = 29,
        NO_SUPPORT_ERROR = 30,
        CARD_MISMATCH = 31,
        PARAMETERS_ERROR = 32,
        OTHER_ERROR = 33,
        AID_ERROR = 34,
        SERIAL_CONNECTION_ERROR,
        SERIAL_CRC_ERROR,
        SERIAL_INTERNAL_ERROR,
        SERIAL_TIMEOUT_ERROR,
        UNDEFINED_CARD_TYPE_ERROR,
        NOT_CONFIGURATION_CARD,
        NO_PENDING_OPERATION,
        NO_PENDING_CONFIG_CARD
    }

    /// <summary>
    /// Outcome of a central call. The central names its own errors with these names.
    /// </summary>
    public enum CentralStatus
    {
        NO_ERROR,
        CONNECTION_ERROR,
        TIMEOUT,
        INVALID_CENTRAL_RESPONSE,
        INVALID_USERNAME_OR_PASSWORD,
        INVALID_SESSION,
        UNSUPPORTED_CENTRAL_VERSION,
        INCOMPATIBLE_CENTRAL_FIRMWARE,
        INTERNAL_ERROR,
        ANY_CARD_ERROR,
        USER_ACCOUNT_NOT_ACTIVATED,
        USER_SUSPENDED,
        UNAUTHORIZED_CARD_USED,
        CANNOT_ADD_MOBILE_TOKEN_FOR_DISABLED_USER,
        MOBILE_TOKENS_CANNOT_BE_CREATED
    }

    /// <summary>
    /// The card types the central names in IdDevType.
    /// </summary>
    public enum CardType
    {
        UNKNOWN_CARD,
        UNSUPPORTED_CARD,
        USER_CARD,
        FORMAT_CARD,
        CONFIGURATION_CARD,
        BLACKLIST_CARD,
        EVENTS_CARD,
        PROGRAMMING_CARD,
        DISASSEMBLY_CARD,
        BATTERY_CARD,
        DELETED_CARD,
        LOST_CARD,
        PHONE_NUMBER,
        AUTHORIZATION_CARD,
        DESFIRE_CSFE_WAS_IN_CENTRAL_AUTH_CARD,
        PRO_REMOTE,
        MOBILE_CARD,
        MOBILE_CARD_UNKNOWN,
        TOC_WAS_USED,
        MIFARE_CLASSIC_CARD,
        DISABLED_TYPE
    }

    public enum EroneReceiverStatus
    {
        OK,
        MissingReader
    }
}
