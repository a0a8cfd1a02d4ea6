/*
 * Drives a Toshiba serial flash loader through ICommunication using two kinds of exchange. An
 * operation command is one byte that the device must echo. A data block carries a trailing
 * checksum byte, and the device must answer with the command byte. ROM commands change the baud
 * rate, read the ROM checksum, erase the chip and upload a RAM program. RAM commands then check
 * blank, erase ranges, write pages and read the RAM checksum. Checksum reads return two bytes that
 * are checked against a third. Virtual members and the protected port let subclasses change erase
 * and upload behavior.
 */
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using System;
using System.IO.Ports;
using System.Linq;

namespace DataProtocol.Protocol
{
    public class CProtocolToshiba : ProtocolInterface.IProtocolToshiba
    {
        protected ICommunication communicationObj;
        CLogger logger;

        /// <summary>
        /// Command bytes handled by the on-chip ROM loader, sent as operation commands.
        /// </summary>
        public enum E_ROM_COMMANDS : byte
        {
            TRANSFER_RAM = 0x10,
            ERASE_CHIP = 0x40,
            ERASE_ENABLE = 0x54,
            SET_BAUDRATE = 0x86,
            GET_CHECKSUM = 0x20
        };

        /// <summary>
        /// Command bytes handled after the RAM program is uploaded. Some of these values are the
        /// same bytes as ROM commands.
        /// </summary>
        public enum E_RAM_COMMANDS : byte
        {
            CHECK_BLANK = 0x70,
            ERASE_MEMORY = 0x40,
            GET_CHECKSUM = 0x20,
            ERASE_PROTECTION_BIT = 0x80,
            WRITE = 0x50
        }

        /// <summary>
        /// Status bytes read back after a chip erase. Only ERASE_ERROR and ERASE_RECONFIRMERROR are
        /// tested.
        /// </summary>
        public enum E_ROM_ANSWERS : byte
        {
            ERASE_CONFIRM = 0x4F,
            ERASE_ERROR = 0x4C,
            ERASE_RECONFIRM = 0x5D,
            ERASE_RECONFIRMERROR = 0x60
        }

        /// <summary>
        /// The device echoes the command byte on success. Error replies keep the high nibble and
        /// set the low nibble to 1 for a command error or 8 for a communication error: 0x86 gives
        /// 0x81 or 0x88, and 0x50 gives 0x51 or 0x58.
        /// </summary>
        protected void SendOperationCommand(byte commandByte)
        {
            byte commandError = (byte)((commandByte & 0xF0) | 0x01);
            byte communicationError = (byte)((commandByte & 0xF0) | 0x08);
            byte[] command = new byte[1] { commandByte };
            byte[] response = new Byte[1];

            E_RESULT result = communicationObj.Write(command, 0, 1);

            if (result == E_RESULT.OK)
            {
                result = communicationObj.Read(response);

                if (result == E_RESULT.OK)
                {
                    if (response[0] == commandByte)
                        return;
                    else if (response[0] == commandError)
                    {
                        throw new DUACommandException("Command error occurred");
                    }
                    else if (response[0] == communicationError)
                    {
                        throw new DUACmdCommunicationException("Communication error");
                    }
                    else
                        throw new DUAException("Unknown response");
                }
                else
                    throw new DUAGetResponseException("Failed to read");
            }
            else
                throw new DUASendCommandException("Failed to send command");
        }

        /// <summary>
        /// Appends a checksum byte. The device must reply with the command byte, and any other
        /// reply is reported as a checksum error; no reply is a response error.
        /// </summary>
        protected void SendDataCommand(byte[] data, byte command)
        {
            byte[] response = new Byte[1];
            byte checksum = CProtocolHelper.CalculateChecksum(data);

            // The checksum byte is appended to a new array, so the caller's array is not changed.
            data = data.Concat(new byte[] { checksum }).ToArray();

            E_RESULT result = communicationObj.Write(data, 0, data.Length);

            if (result == E_RESULT.OK)
            {
                result = communicationObj.Read(response);

                if (result != E_RESULT.OK)
                {
                    throw new DUAGetResponseException("Failed to read");
                }
                if (response[0] != command)
                {
                    throw new DUAChecksumException("Data sent has wrong checksum");
                }
            }
            else
            {
                throw new DUASendCommandException("Send data failed");
            }
        }

        /// <summary>
        /// Reads three bytes: two checksum value bytes, then a check byte that must equal the
        /// checksum of those two. Every failure, including "Data corrupted", is rethrown as
        /// DUAGetResponseException.
        /// </summary>
        protected byte[] ReadChecksumData()
        {
            byte[] chs = new byte[2];

            try
            {
                byte[] buffer = CProtocolHelper.ReadNumberOfBytes(communicationObj, 3, 15);

                byte checksum = buffer[2];
                Array.Copy(buffer, chs, 2);

                if (CProtocolHelper.CalculateChecksum(chs) != checksum)
                {
                    throw new DUAException("Data corrupted");
                }

                return chs;
            }
            catch
            {
                throw new DUAGetResponseException("Cannot get checksum values");
            }
        }

        /// <summary>
        /// Reads a completion byte that must equal command; this is used after operations that
        /// report a result once their data has been received.
        /// </summary>
        protected void GetCommandResponse(byte command)
        {
            byte[] response = new byte[1];

            if (communicationObj.Read(response) == E_RESULT.OK)
            {
                if (response[0] != command)
                {
                    throw new DUACommandException("operation ACK error");
                }
            }
            else
            {
                throw new DUAGetResponseException("Cannot get command response");
            }
        }

        /// <summary>
        /// Fixed 7-byte data block sent with the RAM GET_CHECKSUM and CHECK_BLANK commands.
        /// </summary>
        protected byte[] fullAddress = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x06 };

        public CProtocolToshiba(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
        }

        /// <summary>
        /// Opens the port if it is closed, then fixes 76800 baud with 8 data bits, one stop bit and
        /// no parity before sending SET_BAUDRATE.
        /// </summary>
        public void OpenCommunicationAndSetBaudrate()
        {
            if (!communicationObj.IsOpen())
            {
                if (communicationObj.Open() != E_RESULT.OK)
                {
                    throw new DUAException("Opening communication failed");
                }
            }

            communicationObj.Settings = new CSerialPortSettings(76800, 8, StopBits.One, Parity.None, Handshake.None);

            try
            {
                // A command error reply is swallowed. Communication errors, unknown replies and
                // read or write failures still throw.
                SendOperationCommand((byte)E_ROM_COMMANDS.SET_BAUDRATE);                
            }
            catch(DUACommandException)
            { 
                // the operation will result in error response, this is expected.
            }
        }

        /// <summary>
        /// Joins the two checksum bytes high byte first, so 0x12 then 0x34 gives 0x1234.
        /// </summary>
        public ushort GetRomChecksum()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.GET_CHECKSUM);

            byte[] checkSum = ReadChecksumData();

            return (ushort)((checkSum[0] << 8) + checkSum[1]);
        }

        /// <summary>
        /// ERASE_ENABLE must follow ERASE_CHIP. The two status bytes read after them are each
        /// tested against one error value, and any other values are accepted.
        /// </summary>
        public virtual void ChipErase()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.ERASE_CHIP);
            SendOperationCommand((byte)E_ROM_COMMANDS.ERASE_ENABLE);

            byte[] answerBytes = CProtocolHelper.ReadNumberOfBytes(communicationObj, 2, 0);

            if (answerBytes[0] == (byte)E_ROM_ANSWERS.ERASE_ERROR)
            {
                throw new DUAException("Chip Erase failed");
            }
            else if (answerBytes[1] == (byte)E_ROM_ANSWERS.ERASE_RECONFIRMERROR)
            {
                throw new DUAException("Chip Erase reconfirmation failed");
            }
        }

        /// <summary>
        /// Each of the three data blocks after the operation byte must be answered with
        /// TRANSFER_RAM: a fixed block of twelve 0xFF bytes, the storage address plus code size
        /// from ToshibaRamCode, and then the code.
        /// </summary>
        public virtual void TransferRamProgram()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.TRANSFER_RAM);

            byte[] baudrate = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            SendDataCommand(baudrate, (byte)E_ROM_COMMANDS.TRANSFER_RAM);

            var ramcode = new ToshibaRamCode();

            var size = ramcode.StorageAddress.Concat(ramcode.CodeSize).ToArray();
            SendDataCommand(size, (byte)E_ROM_COMMANDS.TRANSFER_RAM);
            SendDataCommand(ramcode.Code, (byte)E_ROM_COMMANDS.TRANSFER_RAM);
        }

        /// <summary>
        /// Same checksum read as GetRomChecksum, but the RAM command also needs the fixed address
        /// block first.
        /// </summary>
        public ushort GetRamChecksum()
        {
            SendOperationCommand((byte)E_RAM_COMMANDS.GET_CHECKSUM);
            SendDataCommand(fullAddress, (byte)E_RAM_COMMANDS.GET_CHECKSUM);

            byte[] checkSum = ReadChecksumData();
            
            return (ushort)((checkSum[0] << 8) + checkSum[1]);
        }

        /// <summary>
        /// Returns false only when the completion byte is missing or wrong. Failures while sending
        /// the command or the address block still throw.
        /// </summary>
        public virtual bool CheckBlank()
        {
            SendOperationCommand((byte)E_RAM_COMMANDS.CHECK_BLANK);
            SendDataCommand(fullAddress, (byte)E_RAM_COMMANDS.CHECK_BLANK);

            try
            {
                GetCommandResponse((byte)E_RAM_COMMANDS.CHECK_BLANK);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires exactly a 4-byte address and a 2-byte length. They are sent as one 6-byte
        /// block, followed by a completion byte.
        /// </summary>
        public virtual void EraseRamMemory(byte[] address, byte[] length)
        {
            if (address.Length == 4 && length.Length == 2)
            {
                SendOperationCommand((byte)E_RAM_COMMANDS.ERASE_MEMORY);
                SendDataCommand(address.Concat(length).ToArray(), (byte)E_RAM_COMMANDS.ERASE_MEMORY);
                GetCommandResponse((byte)E_RAM_COMMANDS.ERASE_MEMORY);
            }
            else
            {
                throw new DUAInvalidInputException("The input is not correct");
            }
        }

        /// <summary>
        /// Sends WRITE, then the address and length block, then the page data, each with its own
        /// checksum byte, then waits for the completion byte.
        /// </summary>
        public void WritePage(Page page)
        {
            byte[] addressAndLength = GetAddressAndLength(page);

            SendOperationCommand((byte)E_RAM_COMMANDS.WRITE);
            SendDataCommand(addressAndLength, (byte)E_RAM_COMMANDS.WRITE);
            SendDataCommand(page.Data.ToArray(), (byte)E_RAM_COMMANDS.WRITE);
            GetCommandResponse((byte)E_RAM_COMMANDS.WRITE);
        }
        
        /// <summary>
        /// Both fields are reversed on a little-endian host to put them high byte first. A 32-bit
        /// Start of 0x00012000 with 128 data bytes gives 00 01 20 00 00 80. The (short) cast keeps
        /// only the low 16 bits of the length.
        /// </summary>
        private static byte[] GetAddressAndLength(Page page)
        {
            byte[] pageAddr = BitConverter.GetBytes(page.Start);
            int len = page.Data.Count;
            if (BitConverter.IsLittleEndian)
                Array.Reverse(pageAddr);

            byte[] pageLength = BitConverter.GetBytes((short)len);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(pageLength);

            return pageAddr.Concat(pageLength).ToArray();
        }

        /// <summary>
        /// Closes only an open port; a failed close raises DUAException.
        /// </summary>
        public void CloseCommunication()
        {
            if (communicationObj.IsOpen())
            {
                if (communicationObj.Close() != E_RESULT.OK)
                {
                    throw new DUAException("Cannot close communication");
                }
            }
        }

        /// <summary>
        /// Returns true in this class; a subclass can override it.
        /// </summary>
        public virtual bool CanEraseChip()
        {
            return true;
        }
    }
}
