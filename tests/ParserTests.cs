/*
 * Checks reading of S-record images and of .xlsx data and map files, whose cells hold hex text
 * such as "0x0010". Malformed input of either kind must end in FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataProtocol.Parser;
using MiniExcelLibs;
using Xunit;

namespace UpdaterTests
{
    public class ParserTests
    {
        private static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        private static CSRecordImage ReadSRecord(params string[] lines)
        {
            string file = TempFile(".s19");
            File.WriteAllLines(file, lines);
            return CSRecordImage.Read(file);
        }

        [Fact]
        public void SRecordDataRecordsGiveTheImage()
        {
            // Data records of all three address widths fill one address-to-byte dictionary, while
            // the header and termination records add no bytes.
            CSRecordImage image = ReadSRecord("S00600004844521B", "S1060010AABB0C78", "S2070100200102FFD5", "S3080000200011223371", "S9030000FC");
            Assert.Equal(new Dictionary<uint, byte> { { 0x10, 0xAA }, { 0x11, 0xBB }, { 0x12, 0x0C }, { 0x10020, 0x01 }, { 0x10021, 0x02 },
                                                      { 0x10022, 0xFF }, { 0x2000, 0x11 }, { 0x2001, 0x22 }, { 0x2002, 0x33 } }, image.Bytes);
            // Cutting 0x00 to 0x1F into 0x10 pages gives only the page that holds image bytes, the
            // one at 0x10.
            List<Page> pages = image.GetPages(0x00, 0x1F, 0x10);
            Assert.Equal(0x10u, Assert.Single(pages).Start);
            // Sum counts addresses missing from the image as 0xFF. Of 16 addresses, 3 are present,
            // so the sum is 13 * 0xFF plus 0xAA, 0xBB and 0x0C.
            Assert.Equal(0x10 * 0xFF - 3 * 0xFF + 0xAA + 0xBB + 0x0C, (int)image.Sum(0x10, 0x1F));
        }

        [Theory]
        [InlineData("S1060010AABB0C79")]
        [InlineData("S1070010AABB0C78")]
        [InlineData("S6060010AABB0C78")]
        [InlineData("S1060010AAXB0C78")]
        [InlineData(":060010AABB0C78")]
        [InlineData("S9030000FC")]
        public void BadSRecordFilesThrowFormatException(string line)
        {
            Assert.Throws<FormatException>(() => ReadSRecord(line));
        }

        [Fact]
        public void DataAndMapFilesAreReadAsHexText()
        {
            string data = TempFile(".xlsx"), map = TempFile(".xlsx");
            // Values written four bytes wide read back unchanged at that width. Reading the same
            // file as one-byte values throws.
            CXlsxDataFile.WriteData(data, new SortedDictionary<uint, uint> { { 0x10, 0x12345678 }, { 0x14, 0x9 } }, 4);
            // A map file has Start and End columns, and ReadMap returns one start-end pair per
            // row.
            MiniExcel.SaveAs(map, new[] { new Dictionary<string, object> { { "Start", "0x0010" }, { "End", "0x001F" } } });
            Assert.Equal(new SortedDictionary<uint, uint> { { 0x10, 0x12345678 }, { 0x14, 0x9 } }, CXlsxDataFile.ReadData(data, 4));
            Assert.Equal(new[] { new uint[] { 0x10, 0x1F } }, CXlsxDataFile.ReadMap(map));
            Assert.Throws<FormatException>(() => CXlsxDataFile.ReadData(data, 1));
        }

        [Theory]
        [InlineData("Address", "0x0010", "Value", "zz")]
        [InlineData("Address", "0x0010", "Value", "12")]
        [InlineData("Address", "0x0010", "Wert", "0x12")]
        public void BadDataCellsThrowFormatException(string addressColumn, string address, string valueColumn, string value)
        {
            string file = TempFile(".xlsx");
            MiniExcel.SaveAs(file, new[] { new Dictionary<string, object> { { addressColumn, address }, { valueColumn, value } } });
            Assert.Throws<FormatException>(() => CXlsxDataFile.ReadData(file, 1));
        }

        [Fact]
        public void AFileThatIsNoWorkbookThrowsFormatException()
        {
            string file = TempFile(".xlsx");
            // Plain text saved under an .xlsx name is no workbook, and ReadMap reports it as
            // FormatException.
            File.WriteAllText(file, "Address;Value");
            Assert.Throws<FormatException>(() => CXlsxDataFile.ReadMap(file));
        }
    }
}
