/*
 * Holds the key strings for offline use, plus custom auth and PICC keys looked up by integer ID.
 * The constructor calls Clear, so every string field starts as empty rather than null. Print logs
 * only key lengths and IDs, never key values. GetAuthKey returns the custom key for an ID when one
 * exists and otherwise falls back to a fixed built-in string.
 */
using NLog;
using System;
using System.Collections.Generic;

namespace DesktopReaderLibrary
{
    public class OfflineKeys
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public int SystemKeyLength { get; set;}
        public string OfflineAuthKey;
        public string DefaultOfflineAuthKey;
        public string PiccKey;
        public Dictionary<int, string> CustomAuthKeys = new Dictionary<int, string>();
        public Dictionary<int, string> CustomPiccKeys = new Dictionary<int, string>();
        public string DoorAppProjectID { get; set; }

        public OfflineKeys()
        {
            // Print reads .Length on the key strings, so they must be non-null; Clear guarantees
            // this for a new instance.
            Clear();
        }

        /// <summary>
        /// SystemKeyLength is not reset here and keeps its current value.
        /// </summary>
        public void Clear()
        {
            CustomAuthKeys.Clear();
            CustomPiccKeys.Clear();
            OfflineAuthKey = "";
            DefaultOfflineAuthKey = "";
            DoorAppProjectID = "";
            PiccKey = "";
        }

        /// <summary>
        /// Writes the length of each key, not its value, to the debug output and, when debug logging
        /// is on, to the NLog log.
        /// </summary>
        public void Print()
        {
            mDebug("########################################################################");
            mDebug("DefaultKey length:{0}", DefaultOfflineAuthKey.Length);
            mDebug("AuthKey length:{0}", OfflineAuthKey.Length);
            mDebug("PICC length:{0}", PiccKey.Length);
            mDebug("Custom Keys:");
            foreach (var keyvalue in CustomAuthKeys)
                mDebug("ID:{0} Value length:{1}", keyvalue.Key, keyvalue.Value.Length);
            mDebug("Custom PICC keys:");
            foreach (var keyvalue in CustomPiccKeys)
                mDebug("ID:{0} Value length:{1}", keyvalue.Key, keyvalue.Value.Length);
            mDebug("DoorApp ProjectID:{0}", DoorAppProjectID);
            mDebug("########################################################################");
        }

        /// <summary>
        /// Formats the message once and sends the same text to both outputs. Debug.WriteLine is
        /// compiled in only for DEBUG builds, whereas the NLog call depends on the runtime log
        /// level.
        /// </summary>
        private void mDebug(String msg, params Object[] args)
        {
            var message = String.Format(msg, args);
            System.Diagnostics.Debug.WriteLine(message);
            if (logger.IsDebugEnabled)
                logger.Debug(message);
        }

        /// <summary>
        /// Only CustomAuthKeys is consulted, and OfflineAuthKey and DefaultOfflineAuthKey play no
        /// part. For example, if only ID 2 is present, GetAuthKey(5) returns the built-in string.
        /// </summary>
        public String GetAuthKey(int KeyID)
        {
            if (CustomAuthKeys.ContainsKey(KeyID))
                return CustomAuthKeys[KeyID];
            else
                return "A0A1A2A3A4A5A6A7A8A9AAABACADAEAF";
        }
    }
}
