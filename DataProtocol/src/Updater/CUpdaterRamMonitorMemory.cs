using System;
using System.Collections.Generic;
using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Base of the EEPROM and flash updaters: values written, verified and downloaded through the
    /// RAM monitor, by address.
    /// </summary>
    public abstract class CUpdaterRamMonitorMemory : CUpdaterBase
    {
        protected readonly IProtocolRamMonitorNordavia Protocol;

        /// <summary>
        /// Bytes of one value: 1 for EEPROM, 4 for flash.
        /// </summary>
        private readonly int valueBytes;

        /// <summary>
        /// The memory's name in the log.
        /// </summary>
        private readonly string name;

        protected CUpdaterRamMonitorMemory(IProtocolRamMonitorNordavia protocol, CLogger logger, int valueBytes, string name) : base(logger)
        {
            Protocol = protocol;
            this.valueBytes = valueBytes;
            this.name = name;
        }

        /// <summary>
        /// Reads the values of the inclusive range start..end into the dictionary.
        /// </summary>
        protected abstract void ReadRange(uint start, uint end, SortedDictionary<uint, uint> values);

        /// <summary>
        /// Writes the values after prepare has run, then reads them back and compares. prepare
        /// returning false ends the step as failed.
        /// </summary>
        protected bool Write(SortedDictionary<uint, uint> data, Func<bool> prepare, Action<uint, uint> writeValue)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_Write", name);
                Check(Protocol.ProtocolInit(), "ProtocolInit");
                if (!prepare())
                {
                    return false;
                }
                foreach (var entry in data)
                {
                    writeValue(entry.Key, entry.Value);
                }
                Logger.Log(this, "UP_ReadBack");
                return CompareAndCleanUp(data, MapOf(data));
            });
        }

        /// <summary>
        /// Reads the ranges of the map (a verify map, or MapOf the file) and compares them with the
        /// file.
        /// </summary>
        public bool Verify(SortedDictionary<uint, uint> data, IMemoryMap map)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_Verify", name);
                Check(Protocol.ProtocolInit(), "ProtocolInit");
                return CompareAndCleanUp(data, map);
            });
        }

        /// <summary>
        /// Reads the ranges of the map and writes them into a data file.
        /// </summary>
        public bool Download(string fileName, IMemoryMap map)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_Download", name, fileName);
                Check(Protocol.ProtocolInit(), "ProtocolInit");
                SortedDictionary<uint, uint> values = Read(map);
                Check(Protocol.CleanUp(), "CleanUp");
                CXlsxDataFile.WriteData(fileName, values, valueBytes);
                return true;
            });
        }

        /// <summary>
        /// A map of the contiguous ranges the values' addresses form.
        /// </summary>
        public IMemoryMap MapOf(SortedDictionary<uint, uint> data)
        {
            var ranges = new List<uint[]>();
            foreach (uint address in data.Keys)
            {
                uint end = address + (uint)valueBytes - 1;
                if (ranges.Count > 0 && ranges[ranges.Count - 1][1] + 1 == address)
                {
                    ranges[ranges.Count - 1][1] = end;
                }
                else
                {
                    ranges.Add(new uint[] { address, end });
                }
            }
            return new MemoryMap(ranges.ToArray());
        }

        private SortedDictionary<uint, uint> Read(IMemoryMap map)
        {
            var values = new SortedDictionary<uint, uint>();
            Page page;
            while ((page = map.GetNext()) != null)
            {
                ReadRange(page.Start, page.End, values);
            }
            return values;
        }

        /// <summary>
        /// Reads the map and compares the board with the file where both hold an address. Every
        /// difference is logged with its address.
        /// </summary>
        private bool CompareAndCleanUp(SortedDictionary<uint, uint> data, IMemoryMap map)
        {
            bool equal = true;
            foreach (var entry in Read(map))
            {
                uint expected;
                if (data.TryGetValue(entry.Key, out expected) && expected != entry.Value)
                {
                    Logger.Log(this, "UP_Mismatch", Hex(entry.Key), Hex(entry.Value));
                    equal = false;
                }
            }
            Check(Protocol.CleanUp(), "CleanUp");
            return equal;
        }
    }
}
