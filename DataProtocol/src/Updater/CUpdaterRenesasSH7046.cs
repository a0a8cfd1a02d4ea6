/*
 * Drives the SH7046 boot-mode sequence as one step. It syncs at 9600 baud, loads the micro kernel,
 * selects the device and clock mode, and switches to 115200. It then loads the main kernel, checks
 * boot status and blankness, enters programming mode and writes the image page by page. After the
 * write finishes, it folds the device's checksum bytes into a 32-bit value and compares that value
 * with the image's sum over the same range.
 */
using System.Linq;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Writes a software image into a Renesas SH7046 board through its boot mode.
    /// </summary>
    public class CUpdaterRenesasSH7046 : CUpdaterBase
    {
        private const int BootBaudrate = 9600;
        private const int WriteBaudrate = 115200;

        private readonly IProtocolRenesasSH7046 protocol;

        public CUpdaterRenesasSH7046(IProtocolRenesasSH7046 protocol, CLogger logger) : base(logger)
        {
            this.protocol = protocol;
        }

        /// <summary>
        /// Writes the flash area start..end (inclusive) in pages of pageSize bytes (the boot mode
        /// takes 128) and compares the device's 32-bit sum with the image's.
        /// </summary>
        public bool Update(CSRecordImage image, uint start, uint end, int pageSize, byte[] deviceCode)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_SoftwareStart");
                protocol.OpenCommunicationAndSyncBaudrate(BootBaudrate);
                protocol.LoadMicroKernel();
                protocol.SelectDevice(deviceCode);
                protocol.SelectClockMode(CProtocolRenesasSH7046.E_ClockMode.Mode3);
                // If the switch to the write rate fails, the step ends as failed before the main
                // kernel is loaded or any page is written.
                if (!protocol.ChangeBaudRate(WriteBaudrate))
                {
                    Logger.Log(this, "UP_BaudRate", WriteBaudrate.ToString());
                    return false;
                }
                protocol.LoadMainKernel();
                protocol.EnsureBootStatusVerified();
                protocol.EnsureDeviceBlank();
                protocol.EnterProgrammingMode();
                protocol.LoadWriteProgram();
                foreach (Page page in image.GetPages(start, end, pageSize))
                {
                    Logger.Log(this, "UP_WritePage", Hex(page.Start));
                    protocol.WriteData(page);
                }
                protocol.FinishWrite();
                // Folds the bytes with the first one highest: each shift by 8 moves the earlier
                // bytes up, so bytes 12 34 56 78 give 0x12345678. With more than four bytes, only
                // the last four remain.
                uint checksum = protocol.GetDeviceCheckSum().Aggregate(0u, (sum, b) => (sum << 8) | b);
                // CleanUp comes before the comparison, so the connection is released whether or
                // not the sums match.
                protocol.CleanUp();
                return CompareChecksum(checksum, image.Sum(start, end));
            });
        }
    }
}
