/*
 * Declares the SH7046 boot-mode steps. Unlike the RAM monitor interface, no call returns an
 * E_RESULT, and only ChangeBaudRate and GetDeviceCheckSum return a value.
 */
using DataProtocol.Parser;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Boot-mode protocol of the Renesas SH7046, see CProtocolRenesasSH7046.
    /// </summary>
    public interface IProtocolRenesasSH7046
    {
        void OpenCommunicationAndSyncBaudrate(int baudrate);

        void TransferProgramWithoutEcho(byte[] programmingData);

        void CleanUp();

        void LoadMicroKernel();

        void SelectDevice(byte[] deviceCode);

        void SelectClockMode(CProtocolRenesasSH7046.E_ClockMode mode);

        bool ChangeBaudRate(int baudrate);

        void LoadMainKernel();

        void EnsureBootStatusVerified();

        void EnsureDeviceBlank();

        byte[] GetDeviceCheckSum();

        void EnterProgrammingMode();

        void LoadWriteProgram();

        /// <summary>
        /// Takes one Page: its inclusive Start and End, and the bytes in Data.
        /// </summary>
        void WriteData(Page page);

        void FinishWrite();
    }
}
