/*
 * Declares the Toshiba serial boot steps. The two checksums come back as ushort, CheckBlank and
 * CanEraseChip as bool, and EraseRamMemory takes its address and length as raw bytes.
 */
using DataProtocol.Parser;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Serial boot protocol of the Toshiba family, see CProtocolToshiba.
    /// </summary>
    public interface IProtocolToshiba
    {
        void OpenCommunicationAndSetBaudrate();

        ushort GetRomChecksum();

        void ChipErase();

        void TransferRamProgram();

        ushort GetRamChecksum();

        bool CheckBlank();

        void EraseRamMemory(byte[] address, byte[] length);

        void WritePage(Page page);

        void CloseCommunication();

        bool CanEraseChip();
    }
}
