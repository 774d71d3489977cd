/*
 * Plain data holder for one code segment: an enable flag, key, buffer, name, date and two file
 * IDs, with no behaviour.
 */
namespace DesktopReaderLibrary
{
    public class CodeSegment
    {
        public bool enabled;
        public string key { get; set; }
        public string buffer { get; set; }
        public string name;
        public string date;
        public int FileIDClassic;
        public int FileIDDESFire;        
    } 
}
