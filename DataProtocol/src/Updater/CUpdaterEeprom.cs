using System;
using System.Collections.Generic;
using DataProtocol.Exceptions;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Writes, verifies and downloads the board's EEPROM through the RAM monitor, a byte a value.
    /// </summary>
    public class CUpdaterEeprom : CUpdaterRamMonitorMemory
    {
        private const int ReadBlock = 16;

        /// <summary>
        /// Attempts of the U command before writing counts as not activated.
        /// </summary>
        private const int UCommandAttempts = 3;

        public CUpdaterEeprom(IProtocolRamMonitorNordavia protocol, CLogger logger) : base(protocol, logger, 1, "EEPROM")
        {
        }

        /// <summary>
        /// Activates writing, initializes the EEPROM when asked, writes every byte and reads them
        /// back. Without an activation command, powerOffOn (when given) asks the user to switch
        /// the board off and on first; its false ends the step as failed.
        /// </summary>
        public bool Write(SortedDictionary<uint, uint> data, E_EEPROM_ACTIVATION activation, bool initialize, Func<bool> powerOffOn)
        {
            return Write(data, () =>
            {
                if (activation == E_EEPROM_ACTIVATION.NONE)
                {
                    if (powerOffOn != null && !powerOffOn())
                    {
                        Logger.Log(this, "UP_PowerOffOnCancelled");
                        return false;
                    }
                }
                else
                {
                    Activate(activation);
                }
                if (initialize)
                {
                    Initialize();
                }
                return true;
            }, (address, value) =>
            {
                Check(Protocol.ProtocolEEpromWrite(address, (byte)value), "ProtocolEEpromWrite");
                Check(Protocol.CheckWriteEepromAck(), "CheckWriteEepromAck");
            });
        }

        private void Activate(E_EEPROM_ACTIVATION activation)
        {
            Logger.Log(this, "UP_Activate");
            switch (activation)
            {
                case E_EEPROM_ACTIVATION.U_COMMAND:
                    Check(Protocol.ProtocolEEPROMWriteUCommand(UCommandAttempts), "ProtocolEEPROMWriteUCommand");
                    break;
                case E_EEPROM_ACTIVATION.LONG_A:
                    Check(Protocol.ProtocolEEPROMWriteLongACommand(), "ProtocolEEPROMWriteLongACommand");
                    break;
                default:
                    Check(Protocol.ProtocolEEPROMWriteShortACommand(), "ProtocolEEPROMWriteShortACommand");
                    break;
            }
        }

        /// <summary>
        /// Starts the initialization and asks for its completion while the board is busy.
        /// </summary>
        private void Initialize()
        {
            Logger.Log(this, "UP_EepromInit");
            Check(Protocol.ProtocolEEPROMWriteInitCommand(), "ProtocolEEPROMWriteInitCommand");
            INIT_STATUS status;
            do
            {
                status = Protocol.ProtocolEEPROMInitCompletionCommand();
            }
            while (status == INIT_STATUS.BUSY);
            if (status != INIT_STATUS.DONE)
            {
                throw new DUAException("ProtocolEEPROMInitCompletionCommand: " + status);
            }
        }

        /// <summary>
        /// Reads 16 bytes at a time, and a tail shorter than that byte by byte.
        /// </summary>
        protected override void ReadRange(uint start, uint end, SortedDictionary<uint, uint> values)
        {
            byte[] data;
            uint address = start;
            for (; end + 1 - address >= ReadBlock; address += ReadBlock)
            {
                Check(Protocol.Read16bCommand_Send(address), "Read16bCommand_Send");
                Check(Protocol.Read16bCommand_Result(out data), "Read16bCommand_Result");
                for (uint i = 0; i < ReadBlock; i++)
                {
                    values[address + i] = data[i];
                }
            }
            for (; address <= end; address++)
            {
                Check(Protocol.Read1bCommand_Send(address), "Read1bCommand_Send");
                Check(Protocol.Read1bCommand_Result(out data), "Read1bCommand_Result");
                values[address] = data[0];
            }
        }
    }
}
