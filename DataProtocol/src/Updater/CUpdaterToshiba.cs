using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Writes a software image into a Toshiba board through its boot ROM and RAM program.
    /// </summary>
    public class CUpdaterToshiba : CUpdaterBase
    {
        private readonly IProtocolToshiba protocol;

        public CUpdaterToshiba(IProtocolToshiba protocol, CLogger logger) : base(logger)
        {
            this.protocol = protocol;
        }

        /// <summary>
        /// Writes the flash area start..end (inclusive) page by page and compares the board's
        /// 16-bit checksum with the image's.
        /// </summary>
        public bool Update(CSRecordImage image, uint start, uint end, int pageSize)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_SoftwareStart");
                protocol.OpenCommunicationAndSetBaudrate();
                // The chip is erased while the boot ROM still runs: once the RAM program runs,
                // 0x40 erases a memory range instead.
                if (protocol.CanEraseChip())
                {
                    Logger.Log(this, "UP_ChipErase");
                    protocol.ChipErase();
                }
                Logger.Log(this, "UP_RamProgram");
                protocol.TransferRamProgram();
                if (!protocol.CheckBlank())
                {
                    Logger.Log(this, "UP_NotBlank");
                    return false;
                }
                foreach (Page page in image.GetPages(start, end, pageSize))
                {
                    Logger.Log(this, "UP_WritePage", Hex(page.Start));
                    protocol.WritePage(page);
                }
                ushort checksum = protocol.GetRamChecksum();
                protocol.CloseCommunication();
                return CompareChecksum(checksum, (ushort)image.Sum(start, end));
            });
        }
    }
}
