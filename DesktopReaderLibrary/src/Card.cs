using System.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.IO.Compression;
using System.Collections.Concurrent;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using NLog;

namespace DesktopReaderLibrary
{
    /// <summary>
    /// Holds the values read from a card
    /// </summary>
    public class Card
    {
        public string MetaData { get; set; } //data on card to be marked/saved

        public bool NewEroneID { get; set; } //Set when card is written to an Erone with a new card ID
        public bool NewCard { get; set; } //True if a card has been written earlier and does not exist at backend
        public bool DesfireCard { get; set; } //Desfire card is detected
        public bool DesfireLocked { get; set; } //Is a Desfire card and it is secured with a AES key.
        public bool DoorApp { get; set; } //Is a Door application card
        public bool LongPresence { get; set; } //Is a Desfire card and expects longpresence
        public bool Authenticated { get; set; } //If true card is authenticated
        public string UID { get; set; } //The Card UID
        public int Color { get; set; } //Color of fork
        public int Shape { get; set; } //Shape of fork
        public string SeqNumber { get; set; } //Usually "", but new cards will return seqnumber
        public string DoorAppDeviceName { get; set; } //returns an evt encrytped DoorApp DeviceName
        public string DoorAppToken { get; set; } //returns an evt encrytped DoorApp Token
        public byte EroneTpkNumber { get; set; } //TPK number of the card
        public string ReaderType { get; set; }
        public bool UnpersionalizedDoorApp { get; set; }
        public int PersonalizationDone { get; set; } //(0 of no personalization is done, 1 if personalization is done

        public Card()
        {
            // Defaults are set only in Clear, so a new Card and a cleared Card hold the same
            // state.
            Clear();
        }
        /// <summary>
        /// Returns every property to its default. A property added to this class needs a reset line
        /// here too, or a value from an earlier card carries over into the next read.
        /// </summary>
        public void Clear()
        {
            NewEroneID = false;
            NewCard = false;
            DesfireCard = false;
            DesfireLocked = false;
            DoorApp = false;
            LongPresence = false;
            Authenticated = false;
            PersonalizationDone = 0;

            // Text values go back to empty strings rather than null.
            UID = "";
            Color = 0;
            Shape = 0;
            SeqNumber = "";
            // A byte, so the TPK number ranges over 0 to 255.
            EroneTpkNumber = 0;
            UnpersionalizedDoorApp = false;
            DoorAppToken = "";
            DoorAppDeviceName = "";
            MetaData = "";
            ReaderType = "";
        }
    }
}
