using System;
using System.Collections.Generic;
using System.Linq;
using DataProtocol.Parser;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Memory mapping implementation used by the updater module in general.
    /// </summary>
    public class MemoryMap : IMemoryMap
    {
        /// <summary>
        /// List of memory pages.
        /// </summary>
        private List<Page> pages;

        /// <summary>
        /// Enumerator over pages list.
        /// </summary>
        private IEnumerator<Page> pageEnumerator;

        /// <summary>
        /// Creates new instance of <c>MemoryMap</c> class.
        /// </summary>
        /// <param name="map">Memory map declaration.</param>
        public MemoryMap(uint[][] map)
        {
            // Each row is {start, end}. Serial numbers follow row order from 0.
            pages = new List<Page>();
            int n = 0;
            foreach (uint[] r in map)
            {
                pages.Add(new Page(r[0], r[1], n));
                n++;
            }
            // Made once, so GetNext walks the pages a single time with no reset. Changing the list
            // afterwards makes the next MoveNext throw.
            pageEnumerator = pages.GetEnumerator();
        }

        /// <summary>
        /// Creates new instance of <c>MemoryMap</c> class.
        /// </summary>
        /// <param name="startAddress">Memory start address.</param>
        /// <param name="endAddress">Memory end address.</param>
        /// <param name="pageSize">Page size in bytes.</param>
        public MemoryMap(uint startAddress, uint endAddress, int pageSize) 
        {
            pages = new List<Page>();
            // End addresses are inclusive. Start 0x1000, end 0x1FFF, size 0x400 gives n = 3 full
            // pages up to 0x1BFF. The tail page then covers 0x1C00–0x1FFF. A page size of zero
            // throws here.
            int n = (int)(endAddress - startAddress) / pageSize;
            for (int i = 0; i < n; i++)
            {
                uint start = startAddress + (uint)(pageSize * i);
                pages.Add(new Page(start, start + (uint)pageSize - 1, i));
            }
            // A range shorter than one page becomes a single page covering the whole range.
            if (pages.Count() == 0)
            {
                pages.Add(new Page(startAddress, endAddress, 0));
            }
            else if (pages.Last().End != endAddress)
            {
                pages.Add(new Page(pages.Last().End + 1, endAddress, pages.Last().SerialNumber + 1));
            }
            pageEnumerator = pages.GetEnumerator();
        }

        /// <summary>
        /// Get list of memory pages.
        /// </summary>
        /// <returns>List of pages.</returns>
        public List<Page> GetPages()
        {
            // Returns the live list used by GetNext, not a copy.
            return this.pages;
        }

        /// <summary>
        /// Get an instance of the next page.
        /// </summary>
        /// <returns>Next page.</returns>
        public Page GetNext()
        {
            // Returns null once every page has been handed out.
            if (pageEnumerator.MoveNext())
            {
                return new Page(pageEnumerator.Current);
            }
            return null;
        }
    }
}
