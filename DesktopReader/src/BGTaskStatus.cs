/*
 * Holds the results of one reader operation: central and reader status values, card type, user,
 * message, card and reader strings, and a string-to-string data map.
 */
using DesktopReaderLibrary;
using System.Collections.Generic;

namespace DesktopReader
{
    class BGTaskStatus
    {
        public DesktopReaderLibrary.CentralStatus CentralResponse { get; set; }
        public DesktopReaderLibrary.ReaderStatus ReaderResponse { get; set; }
        public DesktopReaderLibrary.CardType TypeOfCard { get; set; }
        public string User { get; set; }
        public string Message { get; set; }
        public string Card { get; set; }
        public string ReaderType { get; set; }
        public Dictionary<string, string> Data { get; set; }
        /// <summary>
        /// Unlike the properties, xCard is a field created with each instance, so it starts
        /// non-null, while Data starts null.
        /// </summary>
        public Card xCard = new Card();
    }
}
