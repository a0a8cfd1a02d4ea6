/*
 * Declares the RAM monitor commands as E_RESULT calls. Reads and flash operations come as a _Send
 * method that issues the command and a _Result method that collects the reply. The updaters call
 * each _Send directly before its _Result, follow every RAM or EEPROM write with its ack check, and
 * turn any result other than OK into a DUAException.
 */
using System;
using DataProtocol.Communication;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// RAM monitor protocol of the boards' application, see CProtocolRamMonitorNordavia.
    /// </summary>
    public interface IProtocolRamMonitorNordavia
    {
        E_RESULT ProtocolInit();

        E_RESULT CleanUp();

        E_RESULT ReadInfo(ref ushort readInfoData);

        E_RESULT ReadInfoExt(ref UInt32 readInfoData);

        E_RESULT ReadSWVersion(out byte[] Data);

        E_RESULT ProtocolEEpromWrite(UInt32 addr, byte data);

        /// <summary>
        /// CUpdaterEeprom calls this after every ProtocolEEpromWrite, so each byte is acknowledged
        /// before the next is sent.
        /// </summary>
        E_RESULT CheckWriteEepromAck(int retryTimeout = 1);

        E_RESULT Read1bCommand_Send(UInt32 addr);

        E_RESULT Read1bCommand_Result(out byte[] Data, int retryTimeout = 1);

        E_RESULT Read16bCommand_Send(UInt32 addr);

        E_RESULT Read16bCommand_Result(out byte[] Data, int retryTimeout = 1);

        E_RESULT ProtocolEEPROMWriteInitCommand(int retryTimeout = 1);

        /// <summary>
        /// CUpdaterEeprom polls this after ProtocolEEPROMWriteInitCommand for as long as it answers
        /// BUSY, and fails unless it then answers DONE.
        /// </summary>
        INIT_STATUS ProtocolEEPROMInitCompletionCommand(int retryTimeout = 1);

        E_RESULT ProtocolEEPROMWriteUCommand(int timeout);

        E_RESULT ProtocolEEPROMWriteLongACommand(int retryTimeout = 1);

        E_RESULT ProtocolEEPROMWriteShortACommand(int retryTimeout = 1);

        E_RESULT ProtocolRamWrite(int addr, byte[] data);

        E_RESULT CheckRamWriteAck(int retryTimeout = 1);

        E_RESULT ReadRAMCommand_Send(int addr);

        E_RESULT ReadRAMCommand_Result(out byte[] Data, int retryTimeout = 1);

        RCClock ReadRealTimeClock();

        void WriteRealTimeClock(RCClock clockValue);

        E_RESULT ProtocolFlashErase_Send(FLASH_BANK flashBank);

        E_RESULT ProtocolFlashErase_Result(int retryTimeout = 1);

        E_RESULT ProtocolFlashRead_Send(UInt32 addr, FLASH_BANK flashBank, UInt32 blockSize = 4);

        E_RESULT ProtocolFlashRead_Result(out byte[] Data, UInt32 blockSize = 4, int retryTimeout = 1);

        E_RESULT ProtocolFlashWrite_Send(UInt32 addr, byte[] data, FLASH_BANK flashBank);

        E_RESULT ProtocolFlashWrite_Result(int retryTimeout = 1);

        E_RESULT ProtocolFlashCRCRead_Send(FLASH_BANK flashBank);

        E_RESULT ProtocolFlashCRCRead_Result(out byte[] CRC, int retryTimeout = 1);
    }
}
