using System.Collections.Generic;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Writes, verifies and downloads a flash bank through the RAM monitor's K commands, a 4-byte
    /// word a value, its low byte first.
    /// </summary>
    public class CUpdaterFlash : CUpdaterRamMonitorMemory
    {
        private readonly FLASH_BANK bank;

        public CUpdaterFlash(IProtocolRamMonitorNordavia protocol, CLogger logger, FLASH_BANK bank) : base(protocol, logger, 4, "Flash " + bank)
        {
            this.bank = bank;
        }

        /// <summary>
        /// Erases the bank, writes every word and reads them back.
        /// </summary>
        public bool Write(SortedDictionary<uint, uint> data)
        {
            return Write(data, () =>
            {
                Logger.Log(this, "UP_FlashErase");
                Check(Protocol.ProtocolFlashErase_Send(bank), "ProtocolFlashErase_Send");
                Check(Protocol.ProtocolFlashErase_Result(), "ProtocolFlashErase_Result");
                return true;
            }, (address, value) =>
            {
                byte[] word = new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
                Check(Protocol.ProtocolFlashWrite_Send(address, word, bank), "ProtocolFlashWrite_Send");
                Check(Protocol.ProtocolFlashWrite_Result(), "ProtocolFlashWrite_Result");
            });
        }

        /// <summary>
        /// Reads the words that lie wholly inside the range.
        /// </summary>
        protected override void ReadRange(uint start, uint end, SortedDictionary<uint, uint> values)
        {
            byte[] data;
            for (ulong address = start; address + 3 <= end; address += 4)
            {
                Check(Protocol.ProtocolFlashRead_Send((uint)address, bank), "ProtocolFlashRead_Send");
                Check(Protocol.ProtocolFlashRead_Result(out data), "ProtocolFlashRead_Result");
                values[(uint)address] = data[0] | ((uint)data[1] << 8) | ((uint)data[2] << 16) | ((uint)data[3] << 24);
            }
        }
    }
}
