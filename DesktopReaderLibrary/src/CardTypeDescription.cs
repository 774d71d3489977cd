/*
 * Turns a CardType into a text from Cards with a single switch, one case per listed type.
 */
namespace DesktopReaderLibrary
{
    public static class CardTypeDescription
    {
        /// <summary>
        /// The Cards text for a card type; types without a text of their own are "Unknown type".
        /// </summary>
        public static string ToString(CardType type)
        {
            switch (type)
            {
                case CardType.UNKNOWN_CARD: return Cards.UnknownCard;
                case CardType.UNSUPPORTED_CARD: return Cards.NotValidCardType;
                case CardType.USER_CARD: return Cards.UserCard;
                case CardType.FORMAT_CARD: return Cards.FormatCard;
                case CardType.CONFIGURATION_CARD: return Cards.ConfigurationCard;
                case CardType.BLACKLIST_CARD: return Cards.BlacklistCard;
                case CardType.EVENTS_CARD: return Cards.EventsCard;
                case CardType.PROGRAMMING_CARD: return Cards.ProgrammingCard;
                case CardType.DISASSEMBLY_CARD: return Cards.DisassemblyCard;
                case CardType.BATTERY_CARD: return Cards.BatteryCard;
                case CardType.DELETED_CARD: return Cards.DeletedCard;
                case CardType.LOST_CARD: return Cards.LostCard;
                case CardType.PHONE_NUMBER: return Cards.PhoneNumber;
                case CardType.AUTHORIZATION_CARD: return Cards.AuthorizationCard;
                // The text names do not always follow the type names. Here, and for
                // UNSUPPORTED_CARD, the returned text has a different name from the type.
                case CardType.DESFIRE_CSFE_WAS_IN_CENTRAL_AUTH_CARD: return Cards.UnauthorizedCard;
                case CardType.PRO_REMOTE: return Cards.ProRemote;
                case CardType.MIFARE_CLASSIC_CARD: return Cards.MifareClassicCard;
                case CardType.DISABLED_TYPE: return Cards.DisabledType;
                // Any value not listed above, including one cast from an integer, gets
                // UnknownCardType. This is a different text from the one UNKNOWN_CARD gets.
                default: return Cards.UnknownCardType;
            }
        }
    }
}
