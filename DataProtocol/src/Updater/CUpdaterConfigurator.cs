/*
 * Runs one update as a single RunStep. After ProtocolInit, the image is cut into 16-byte pages;
 * each page is written to RAM and acknowledged, then every page is read back and compared byte by
 * byte. Any failed call throws through Check, so the step fails without reaching CleanUp.
 * Mismatches are all logged and only make the step return false.
 */
using System.Linq;
using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Writes a Configurator software image (PGG12B068_APP) into the board's RAM through the RAM
    /// monitor and reads it back.
    /// </summary>
    public class CUpdaterConfigurator : CUpdaterBase
    {
        /// <summary>
        /// Bytes of one RAM write and of one RAM read.
        /// </summary>
        private const int PieceSize = 16;

        private readonly IProtocolRamMonitorNordavia protocol;

        public CUpdaterConfigurator(IProtocolRamMonitorNordavia protocol, CLogger logger) : base(logger)
        {
            this.protocol = protocol;
        }

        public bool Update(CSRecordImage image)
        {
            return RunStep(() =>
            {
                Logger.Log(this, "UP_SoftwareStart");
                Check(protocol.ProtocolInit(), "ProtocolInit");
                // The start is rounded down to a multiple of 16 so pages line up; for example, a
                // lowest address of 0x1013 gives 0x1010. Pages that are all 0xFF are left out, so
                // they are never written or checked.
                var pages = image.GetPages(image.Bytes.Keys.Min() / PieceSize * PieceSize, image.Bytes.Keys.Max(), PieceSize);
                foreach (Page page in pages)
                {
                    Logger.Log(this, "UP_WritePage", Hex(page.Start));
                    Check(protocol.ProtocolRamWrite((int)page.Start, page.Data.ToArray()), "ProtocolRamWrite");
                    Check(protocol.CheckRamWriteAck(), "CheckRamWriteAck");
                }
                Logger.Log(this, "UP_ReadBack");
                bool equal = true;
                foreach (Page page in pages)
                {
                    byte[] read;
                    Check(protocol.ReadRAMCommand_Send((int)page.Start), "ReadRAMCommand_Send");
                    Check(protocol.ReadRAMCommand_Result(out read), "ReadRAMCommand_Result");
                    // The loop keeps going after a mismatch so that every differing address is
                    // logged.
                    for (int i = 0; i < page.Data.Count; i++)
                    {
                        if (read[i] != page.Data[i])
                        {
                            Logger.Log(this, "UP_Mismatch", Hex(page.Start + (uint)i), "0x" + read[i].ToString("X2"));
                            equal = false;
                        }
                    }
                }
                Check(protocol.CleanUp(), "CleanUp");
                return equal;
            });
        }
    }
}
