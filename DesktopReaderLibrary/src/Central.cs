/*
 * Talks to the central over HTTP form posts. Every public call builds an argument dictionary and
 * goes through Request, which adds the session, posts the arguments and parses the reply into a
 * dictionary. Request also turns a transport failure, an Error line or an empty reply into a
 * CentralStatus. The session string is the only state shared between calls. Login fills it, so any
 * call made before Login sends an empty session. The card calls send the same set of card fields,
 * and SendCardResultToCentral adds Result to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NLog;

namespace DesktopReaderLibrary
{
    /// <summary>
    /// The access-control central, over HTTP (HTTPS when Https is set). Each call is a form POST to
    /// http://IPAddress/api/COMMAND carrying the session from Login; the central answers with one
    /// "Name=Value" a line, and names an error in a line "Error=NAME", NAME being a CentralStatus.
    /// </summary>
    public class Central
    {
        /// <summary>
        /// Used as both the connection timeout and the read/write timeout, so each stage of a
        /// request may take up to 5 seconds.
        /// </summary>
        private const int TIMEOUT_MS = 5000;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sent with every request, Login's own included.
        /// </summary>
        private string session = "";

        public string IPAddress { get; set; }
        public bool Https { get; set; }

        public Central(string address)
        {
            IPAddress = address;
        }

        /// <summary>
        /// NO_ERROR when the central answers.
        /// </summary>
        public CentralStatus Init()
        {
            return Request("init", new Dictionary<string, string>(), new Dictionary<string, string>());
        }

        public CentralStatus Login(string username, string password)
        {
            var answer = new Dictionary<string, string>();
            var args = new Dictionary<string, string> { { "User", username }, { "Password", password } };
            CentralStatus status = Request("login", args, answer);
            // If the login request fails, session is left unchanged. If it succeeds but the reply
            // has no Session line, TryGetValue sets session to null, and Request later sends it as
            // an empty value.
            if (status == CentralStatus.NO_ERROR && !answer.TryGetValue("Session", out session))
            {
                status = CentralStatus.INVALID_CENTRAL_RESPONSE;
            }
            return status;
        }

        public CentralStatus GetValidSession()
        {
            // The status is the only result here; the answer dictionary is discarded.
            return Request("session", new Dictionary<string, string>(), new Dictionary<string, string>());
        }

        /// <summary>
        /// The value of a central setting, "" when the central does not give it.
        /// </summary>
        public string GetCentralSetting(string name)
        {
            return Value("setting", new Dictionary<string, string> { { "Name", name } }, "Value");
        }

        public string GetNovaName()
        {
            return Value("name", new Dictionary<string, string>(), "Name");
        }

        /// <summary>
        /// Replaces keys with the central's system keys; CustomAuthKey.N and CustomPiccKey.N are
        /// the custom keys with ID N.
        /// </summary>
        public CentralStatus GetSystemConfig(ref OfflineKeys keys)
        {
            var answer = new Dictionary<string, string>();
            CentralStatus status = Request("systemconfig", new Dictionary<string, string>(), answer);
            // keys is cleared only after a successful request, so on failure the caller's keys
            // stay untouched.
            if (status != CentralStatus.NO_ERROR)
            {
                return status;
            }
            keys.Clear();
            foreach (var item in answer)
            {
                string[] name = item.Key.Split('.');
                // id is set only for names with exactly two dot-separated parts, such as
                // "CustomAuthKey.3" giving 3. Names without an id and entries with a negative id
                // are skipped by the custom key branches below.
                int id = (name.Length == 2) ? Utils.ParseString(name[1], -1) : -1;
                if (name[0] == "SystemKeyLength")
                    keys.SystemKeyLength = Utils.ParseString(item.Value, keys.SystemKeyLength);
                else if (name[0] == "DefaultOfflineAuthKey")
                    keys.DefaultOfflineAuthKey = item.Value;
                else if (name[0] == "OfflineAuthKey")
                    keys.OfflineAuthKey = item.Value;
                else if (name[0] == "PiccKey")
                    keys.PiccKey = item.Value;
                else if (name[0] == "DoorAppProjectID")
                    keys.DoorAppProjectID = item.Value;
                else if (name[0] == "CustomAuthKey" && id >= 0)
                    keys.CustomAuthKeys[id] = item.Value;
                else if (name[0] == "CustomPiccKey" && id >= 0)
                    keys.CustomPiccKeys[id] = item.Value;
            }
            keys.Print();
            return status;
        }

        /// <summary>
        /// Reports a card; data is replaced with the central's answer (IdDevType, User,
        /// WriteAddress, WriteBuffer, KeyID, and for a configuration card ProjectName, AuthKeys and
        /// WriteBuffer2).
        /// </summary>
        public CentralStatus SendCardToCentral(string readerType, ref Card card, int firmware, ref Dictionary<string, string> data)
        {
            // Request clears data before it posts, so whatever the caller left in data is lost
            // even when the connection fails.
            return Request("card", CardArguments(readerType, card, firmware), data);
        }

        /// <summary>
        /// Reports the result of the card operation; data is replaced with the central's answer,
        /// whose WriteAddress is the next write it asks for, or -1.
        /// </summary>
        public CentralStatus SendCardResultToCentral(string readerType, Card card, int firmware, int result, ref Dictionary<string, string> data)
        {
            var args = CardArguments(readerType, card, firmware);
            // Result is added on top of the card fields, so the central receives the same
            // identification as in SendCardToCentral.
            args["Result"] = result.ToString();
            return Request("cardresult", args, data);
        }

        private static Dictionary<string, string> CardArguments(string readerType, Card card, int firmware)
        {
            // The bools are sent as "True" or "False". A null string field is sent as an empty
            // value, because Request maps null to "".
            return new Dictionary<string, string>
            {
                { "ReaderType", readerType },
                { "Firmware", firmware.ToString() },
                { "UID", card.UID },
                { "DesfireCard", card.DesfireCard.ToString() },
                { "Authenticated", card.Authenticated.ToString() },
                { "PersonalizationDone", card.PersonalizationDone.ToString() },
                { "DoorAppDeviceName", card.DoorAppDeviceName },
                { "DoorAppToken", card.DoorAppToken },
                { "EroneTpkNumber", card.EroneTpkNumber.ToString() },
                { "SeqNumber", card.SeqNumber }
            };
        }

        private string Value(string command, Dictionary<string, string> args, string name)
        {
            var answer = new Dictionary<string, string>();
            string value;
            // A failed request and a reply without the named line both give "", so callers cannot
            // tell these cases apart.
            if (Request(command, args, answer) != CentralStatus.NO_ERROR || !answer.TryGetValue(name, out value))
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Posts args and the session to the command; answer is cleared and filled with the
        /// central's answer.
        /// </summary>
        private CentralStatus Request(string command, Dictionary<string, string> args, Dictionary<string, string> answer)
        {
            answer.Clear();
            // Writes into the caller's args dictionary, so the Session entry stays in it after the
            // call.
            args["Session"] = session;
            string url = (Https ? "https://" : "http://") + IPAddress + "/api/" + command;
            // Keys and values are percent-escaped and joined with '&'. For example, User "a b"
            // becomes "User=a%20b".
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&",
                args.Select(a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value ?? ""))));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = TIMEOUT_MS;
                request.ReadWriteTimeout = TIMEOUT_MS;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int separator = line.IndexOf('=');
                        // Lines without '=' or with an empty name are skipped. Only the first '='
                        // splits, so "Key=a=b" stores "a=b". A repeated name keeps its last value.
                        if (separator > 0)
                        {
                            answer[line.Substring(0, separator)] = line.Substring(separator + 1);
                        }
                    }
                }
            }
            catch (Exception e) when (e is WebException || e is UriFormatException)
            {
                mError("{0}: {1}", url, e.Message);
                // An HTTP error status also raises a WebException, so it reports CONNECTION_ERROR.
                // An address that forms a bad URI does the same. Only a timeout gives TIMEOUT.
                return ((e as WebException)?.Status == WebExceptionStatus.Timeout) ? CentralStatus.TIMEOUT : CentralStatus.CONNECTION_ERROR;
            }

            string error;
            CentralStatus status;
            if (answer.TryGetValue("Error", out error))
            {
                mError("{0}: the central answers {1}", command, error);
                // An Error value that does not parse as a CentralStatus becomes ANY_CARD_ERROR.
                return Enum.TryParse(error, out status) ? status : CentralStatus.ANY_CARD_ERROR;
            }
            // A reply with no "Name=Value" line at all counts as INVALID_CENTRAL_RESPONSE, not
            // success.
            return (answer.Count > 0) ? CentralStatus.NO_ERROR : CentralStatus.INVALID_CENTRAL_RESPONSE;
        }

        private void mError(string msg, params object[] args)
        {
            // msg is a string.Format pattern, so literal braces in it must be doubled. The message
            // always goes to debug output, and goes to NLog only when error logging is enabled.
            var formatted = string.Format(msg, args);
            System.Diagnostics.Debug.WriteLine("[central] ERROR: " + formatted);
            if (logger.IsErrorEnabled)
            {
                logger.Error(formatted);
            }
        }
    }
}
