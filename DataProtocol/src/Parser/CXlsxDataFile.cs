using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MiniExcelLibs;

namespace DataProtocol.Parser
{
    /// <summary>
    /// The .xlsx files of EEPROM and flash data (columns Address and Value, one row a byte or a
    /// 4-byte word) and of verify maps (columns Start and End, inclusive ranges). Numbers are hex
    /// text such as 0x0010.
    /// </summary>
    public static class CXlsxDataFile
    {
        /// <summary>
        /// Reads a data file; each value must fit in valueBytes bytes. Throws FormatException for
        /// a bad file, row or cell.
        /// </summary>
        public static SortedDictionary<uint, uint> ReadData(string fileName, int valueBytes)
        {
            var data = new SortedDictionary<uint, uint>();
            ulong limit = 1UL << (8 * valueBytes);
            foreach (IDictionary<string, object> row in ReadRows(fileName))
            {
                uint address = ReadNumber(row, "Address");
                uint value = ReadNumber(row, "Value");
                if (value >= limit || data.ContainsKey(address))
                {
                    throw new FormatException(string.Format("Address 0x{0:X4}: value too large or address twice", address));
                }
                data.Add(address, value);
            }
            return data;
        }

        /// <summary>
        /// Writes a data file in the format ReadData reads.
        /// </summary>
        public static void WriteData(string fileName, SortedDictionary<uint, uint> data, int valueBytes)
        {
            string valueFormat = "X" + (2 * valueBytes);
            var rows = data.Select(d => new Dictionary<string, object>
            {
                { "Address", "0x" + d.Key.ToString("X4") },
                { "Value", "0x" + d.Value.ToString(valueFormat) }
            }).ToList();
            MiniExcel.SaveAs(fileName, rows, overwriteFile: true);
        }

        /// <summary>
        /// Reads a verify map: one {start, end} pair a row. Throws FormatException for a bad file,
        /// row or cell, or a range that ends before it starts.
        /// </summary>
        public static uint[][] ReadMap(string fileName)
        {
            var map = new List<uint[]>();
            foreach (IDictionary<string, object> row in ReadRows(fileName))
            {
                uint start = ReadNumber(row, "Start");
                uint end = ReadNumber(row, "End");
                if (end < start)
                {
                    throw new FormatException(string.Format("Range 0x{0:X4}-0x{1:X4} ends before it starts", start, end));
                }
                map.Add(new uint[] { start, end });
            }
            return map.ToArray();
        }

        private static List<IDictionary<string, object>> ReadRows(string fileName)
        {
            try
            {
                return MiniExcel.Query(fileName, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
            }
            catch (InvalidDataException ex)
            {
                throw new FormatException("Not an .xlsx file: " + ex.Message, ex);
            }
        }

        private static uint ReadNumber(IDictionary<string, object> row, string column)
        {
            object cell;
            string text = row.TryGetValue(column, out cell) ? cell as string : null;
            uint value;
            if (text == null || !text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !uint.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException(string.Format("Column {0}: '{1}' is not a hex number such as 0x0010", column, cell));
            }
            return value;
        }
    }
}
