using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataProtocol.Updater;

namespace DataProtocol.Parser
{
    /// <summary>
    /// A software image read from a Motorola S-record file.
    /// </summary>
    public class CSRecordImage
    {
        /// <summary>
        /// The bytes of the data records by address. Addresses no record covers are blank (0xFF).
        /// </summary>
        public Dictionary<uint, byte> Bytes { get; private set; }

        private CSRecordImage()
        {
            Bytes = new Dictionary<uint, byte>();
        }

        /// <summary>
        /// Reads an S-record file. S1, S2 and S3 records carry data; S0, S5, S7, S8 and S9 are
        /// skipped. Throws FormatException for a malformed record, a wrong record checksum or a file
        /// without data.
        /// </summary>
        public static CSRecordImage Read(string fileName)
        {
            var image = new CSRecordImage();
            int lineNumber = 0;
            foreach (string rawLine in File.ReadLines(fileName))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.Length < 4 || line[0] != 'S' || line.Length % 2 != 0)
                {
                    throw new FormatException(string.Format("Line {0}: not an S-record", lineNumber));
                }
                byte[] record = new byte[(line.Length - 2) / 2];
                for (int i = 0; i < record.Length; i++)
                {
                    if (!byte.TryParse(line.Substring(2 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out record[i]))
                    {
                        throw new FormatException(string.Format("Line {0}: not hexadecimal", lineNumber));
                    }
                }
                // The count byte covers the address, the data and the checksum. The checksum is
                // the ones' complement of the low byte of the sum of all bytes before it.
                int sum = record.Take(record.Length - 1).Sum(b => b);
                if (record[0] != record.Length - 1 || (byte)~sum != record[record.Length - 1])
                {
                    throw new FormatException(string.Format("Line {0}: wrong length or checksum", lineNumber));
                }
                int addressLength;
                switch (line[1])
                {
                    case '1': addressLength = 2; break;
                    case '2': addressLength = 3; break;
                    case '3': addressLength = 4; break;
                    case '0':
                    case '5':
                    case '7':
                    case '8':
                    case '9': continue;
                    default:
                        throw new FormatException(string.Format("Line {0}: unknown record type", lineNumber));
                }
                if (record.Length < addressLength + 2)
                {
                    throw new FormatException(string.Format("Line {0}: record too short", lineNumber));
                }
                uint address = 0;
                for (int i = 1; i <= addressLength; i++)
                {
                    address = (address << 8) | record[i];
                }
                for (int i = addressLength + 1; i < record.Length - 1; i++)
                {
                    image.Bytes[address++] = record[i];
                }
            }
            if (image.Bytes.Count == 0)
            {
                throw new FormatException("No data records");
            }
            return image;
        }

        /// <summary>
        /// The byte at an address, 0xFF where the image has none.
        /// </summary>
        private byte this[uint address]
        {
            get
            {
                byte value;
                return Bytes.TryGetValue(address, out value) ? value : (byte)0xFF;
            }
        }

        /// <summary>
        /// Cuts the area into pages with MemoryMap and fills them from the image. Pages whose
        /// bytes are all 0xFF are left out.
        /// </summary>
        public List<Page> GetPages(uint start, uint end, int pageSize)
        {
            var pages = new List<Page>();
            IMemoryMap map = new MemoryMap(start, end, pageSize);
            Page page;
            while ((page = map.GetNext()) != null)
            {
                for (uint address = page.Start; address <= page.End; address++)
                {
                    page.Data.Add(this[address]);
                }
                if (page.Data.Any(b => b != 0xFF))
                {
                    pages.Add(page);
                }
            }
            return pages;
        }

        /// <summary>
        /// The sum of all bytes of the area, blank bytes counted as 0xFF.
        /// </summary>
        public uint Sum(uint start, uint end)
        {
            uint sum = 0;
            for (uint address = start; address <= end; address++)
            {
                sum += this[address];
            }
            return sum;
        }
    }
}
