using System.Collections.Generic;

namespace DataProtocol.Parser
{
    /// <summary>
    /// A memory page: an inclusive address range and the bytes that go into it.
    /// </summary>
    public class Page
    {
        public uint Start { get; private set; }
        public uint End { get; private set; }
        public int SerialNumber { get; private set; }
        public List<byte> Data { get; set; }

        public Page(uint start, uint end, int serialNumber)
        {
            Start = start;
            End = end;
            SerialNumber = serialNumber;
            Data = new List<byte>();
        }

        /// <summary>
        /// Copies the page, its data included.
        /// </summary>
        public Page(Page page) : this(page.Start, page.End, page.SerialNumber)
        {
            Data.AddRange(page.Data);
        }
    }
}
