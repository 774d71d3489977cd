/*
 * Holds one reader event record: its IDs, time, description text, and the user and hardware
 * involved.
 */
using System;

namespace DesktopReaderLibrary
{
    public class GarrozoEvent
    {
        public UInt32 EvntID { get; set; }
        public UInt32 EvntDscID { get; set; }
        public DateTime EvntDateTime { get; set; }
        public string EvntDscText { get; set; }
        public UInt32 UsrID { get; set; }
        public string UsrName { get; set; }
        public string UsrDepartment { get; set; }
        public string HwName { get; set; }
        public UInt32 HwID { get; set; }
        public UInt32 HwType { get; set; }

        /// <summary>
        /// The lower-case name makes this a separate method, not an override of ToString, so string
        /// conversion does not call it.
        /// </summary>
        public string toString()
        {
            return String.Format("Event {0} - {1} ",this.EvntDscID, this.EvntDscText);
        }
    }
}
