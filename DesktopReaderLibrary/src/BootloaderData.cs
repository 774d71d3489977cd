/*
 * Holds one snapshot of a bootloader transfer's progress counters, status, buffer level and CRC as
 * 16-bit values. Update overwrites all seven fields at once from an array, and the setters allow
 * single fields to be changed by hand.
 */
namespace DesktopReaderLibrary
{
    public class BootloaderData
    {
        private ushort bin_total;
        public ushort BinTotal
        {
            get { return bin_total; }
            set { bin_total = value; }
        }

        private ushort bin_written;
        public ushort BinWritten
        {
            get { return bin_written; }
            set { bin_written = value; }
        }

        private ushort total_pages;
        public ushort PagesTotal
        {
            get { return total_pages; }
            set { total_pages = value; }
        }

        private ushort pages_written;
        public ushort PagesWritten
        {
            get { return pages_written; }
            set { pages_written = value; }
        }
        
        private ushort buffer_level;
        public ushort BufferLevel
        {
            get { return buffer_level; }
            set { buffer_level = value; }
        }

        private ushort crc;
        public ushort CRC16
        {
            get { return crc; }
            set { crc = value; }
        }

        private ushort status;
        public ushort Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// Copies by fixed position, and the order differs from the property order: index 4 is
        /// Status and index 5 is BufferLevel. The array needs at least seven entries, and extra
        /// entries are ignored; a shorter array throws IndexOutOfRangeException partway through,
        /// leaving the earlier fields already overwritten.
        /// </summary>
        public void Update(ushort[] regs)
        {
            bin_total = regs[0];
            bin_written = regs[1];
            total_pages = regs[2];
            pages_written = regs[3];
            status = regs[4];
            buffer_level = regs[5];
            crc = regs[6];
        }
    }
}
