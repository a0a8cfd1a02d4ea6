/*
 * Checks how MemoryMap cuts an address range, or a list of start-end rows, into numbered pages and
 * hands them out one at a time. Ranges flattens each page to its start, end and serial number so
 * whole maps can be compared.
 */
using System.Linq;
using DataProtocol.Parser;
using DataProtocol.Updater;
using Xunit;

namespace UpdaterTests
{
    public class MemoryMapTests
    {
        private static uint[][] Ranges(IMemoryMap map)
        {
            return map.GetPages().Select(p => new[] { p.Start, p.End, (uint)p.SerialNumber }).ToArray();
        }

        [Fact]
        public void AreaIsCutIntoPagesWithATailPage()
        {
            // Ends are inclusive. 0x1000 to 0x1FFF in 0x400 pages gives four full pages. 0x10 to
            // 0x18 in pages of 8 gives 0x10-0x17 plus a one-byte tail page at 0x18.
            Assert.Equal(new[] { new uint[] { 0x1000, 0x13FF, 0 }, new uint[] { 0x1400, 0x17FF, 1 }, new uint[] { 0x1800, 0x1BFF, 2 }, new uint[] { 0x1C00, 0x1FFF, 3 } },
                         Ranges(new MemoryMap(0x1000, 0x1FFF, 0x400)));
            Assert.Equal(new[] { new uint[] { 0x10, 0x17, 0 }, new uint[] { 0x18, 0x18, 1 } }, Ranges(new MemoryMap(0x10, 0x18, 8)));
        }

        [Fact]
        public void RangeShorterThanAPageIsOnePage()
        {
            Assert.Equal(new[] { new uint[] { 0x20, 0x25, 0 } }, Ranges(new MemoryMap(0x20, 0x25, 0x100)));
        }

        [Fact]
        public void MapRowsBecomePagesInOrder()
        {
            // Rows keep the order they were given, so 5-9 gets serial 0 ahead of 0-3.
            Assert.Equal(new[] { new uint[] { 5, 9, 0 }, new uint[] { 0, 3, 1 } }, Ranges(new MemoryMap(new[] { new uint[] { 5, 9 }, new uint[] { 0, 3 } })));
        }

        [Fact]
        public void GetNextHandsOutCopiesThenNull()
        {
            var map = new MemoryMap(0, 15, 8);
            // GetNext hands out a copy, so adding to first.Data leaves the map's own page empty. 0
            // to 15 in pages of 8 makes two pages, so the third call returns null.
            Page first = map.GetNext();
            first.Data.Add(1);
            Assert.Equal(8u, map.GetNext().Start);
            Assert.Null(map.GetNext());
            Assert.Empty(map.GetPages()[0].Data);
        }
    }
}
