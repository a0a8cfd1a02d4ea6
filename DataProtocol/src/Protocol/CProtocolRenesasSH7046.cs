/*
 * Drives a serial bootloader session with a Renesas SH7046 through one ICommunication object. A
 * serial port is opened, a baud rate is synced with zero bytes, and a micro kernel is uploaded
 * using per-byte echo. Later steps use checksummed command frames, including the main kernel and
 * write program uploads, device and clock selection, baud rate change, status, blank check,
 * checksum and page writes. Each command writes a frame, then CheckResponse reads the reply and
 * decodes it by the type that GetExpectedResponseType gives the command. An error reply is turned
 * into an exception carrying the text from ErrorCodeDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Updater;

namespace DataProtocol.Protocol
{
    public class CProtocolRenesasSH7046 : ProtocolInterface.IProtocolRenesasSH7046
    {
        /// <summary>
        /// Shared by every method; this class never creates it, only opens, configures, reads,
        /// writes and closes it.
        /// </summary>
        ICommunication communicationObj;
        CLogger logger;

        /// <summary>
        /// Set by Init to the baud rate read back from the communication object after the settings
        /// are applied.
        /// </summary>
        int requestedBaudrate;

        /// <summary>
        /// Largest block Echo(byte[]) writes before waiting for it to be echoed back; set to 128 in
        /// the constructor.
        /// </summary>
        readonly int echoSize;

        /// <summary>
        /// Command bytes that open a main-phase frame. ACK is also the byte the device sends on
        /// success, and ERROR_COMMAND is its reply to a command it cannot accept.
        /// </summary>
        public enum E_MainCommands : byte
        {
            WRITE = 0x50,
            PROG_UNIT = 0x27,
            DEVICE_SELECTION = 0x10,
            DEVICECODE_INQUIRY = 0x20,
            CLOCK_SELECTION = 0x11,
            CHANGE_BAUDRATE = 0x3F,
            STATUS_INQUIRY = 0x4F,
            CHECK_BLANK = 0x4D,
            PROGRAMMING_SELECTION = 0x43,
            GET_CHECKSUM = 0x4B,
            ACK = 0x06,
            PROGRAMMING_OR_ERASE = 0x40,
            MEMORY_READ = 0x52,

            ERROR_COMMAND = 0x80
        }

        /// <summary>
        /// How CheckResponse reads the reply to a command. ACK is one byte, DATA_RESPONSE is a
        /// header, size, data and checksum, and MEMORY_READ and UNKNOWN are not decoded.
        /// </summary>
        internal enum E_ResponseType
        {
            ACK,
            DATA_RESPONSE,
            MEMORY_READ,
            UNKNOWN
        }

        /// <summary>
        /// Codes the device sends after a command+0x80 error reply; LogErrorToUser maps them to
        /// text through ErrorCodeDictionary.
        /// </summary>
        public enum E_ErrorCode : byte
        {
            NONE = 0x00,
            SUM = 0x11,
            DEVICE_CODE_MISMATCH = 0x21,
            CLOCK_M_MISMATCH = 0x22,
            BIT_RATE_SELECTION = 0x24,
            INPUT_FREQUENCY = 0x25,
            MULTIPL_RATIO = 0x26,
            OPERATING_FREQ = 0x27,
            BLOCK_NB = 0x29,
            ADDRESS = 0x2A,
            DATA_LENGTH = 0x2B,
            ERASURE = 0x51,
            ERASURE_INCOMPLETE = 0x52,
            PROGRAMMING = 0x53,
            SELECTION = 0x54,
            COMMAND = 0x80,
            BIT_RATE_CONFIRMATION = 0xFF
        }

        /// <summary>
        /// Keyed by the raw error byte. GetErrorMsg uses the indexer, so a byte that is not in this
        /// table throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<byte, String> ErrorCodeDictionary;

        /// <summary>
        /// Fills the error text table once, before the class is first used.
        /// </summary>
        static CProtocolRenesasSH7046()
        {
            ErrorCodeDictionary = new Dictionary<byte, string>(){
                 { (byte)E_ErrorCode.NONE, "No error"},
                 { (byte)E_ErrorCode.SUM, "Sum check error"},
                 { (byte)E_ErrorCode.DEVICE_CODE_MISMATCH, "Device code mismatch error"},
                 { (byte)E_ErrorCode.CLOCK_M_MISMATCH, "Clock mode mismatch error"},
                 { (byte)E_ErrorCode.BIT_RATE_SELECTION, "Bit rate selection error"},
                 { (byte)E_ErrorCode.INPUT_FREQUENCY, "Input frequency error"},
                 { (byte)E_ErrorCode.MULTIPL_RATIO, "Multiplication ratio error"},
                 { (byte)E_ErrorCode.OPERATING_FREQ, "Operating frequency error"},
                 { (byte)E_ErrorCode.BLOCK_NB, "Block number error"},
                 { (byte)E_ErrorCode.ADDRESS, "Address error"},
                 { (byte)E_ErrorCode.DATA_LENGTH, "Data length error"},
                 { (byte)E_ErrorCode.ERASURE, "Erasure error"},
                 { (byte)E_ErrorCode.ERASURE_INCOMPLETE, "Erasure incompletion error"},
                 { (byte)E_ErrorCode.PROGRAMMING, "Programming error"},
                 { (byte)E_ErrorCode.SELECTION, "Selection error"},
                 { (byte)E_ErrorCode.COMMAND, "Command error"},
                 { (byte)E_ErrorCode.BIT_RATE_CONFIRMATION, "Bit rate adjustment confirmation error"}
            };
        }

        /// <summary>
        /// Clock mode byte sent as the single parameter of CLOCK_SELECTION.
        /// </summary>
        public enum E_ClockMode : byte
        {
            Mode3 = 0x03
        }

        /// <summary>
        /// Status bytes from STATUS_INQUIRY; VerifyBootStatus accepts only MODE_MAIN_WAIT.
        /// </summary>
        public enum E_BootStatus : byte
        {
            MODE_MICRO_WAIT = 0x01,
            MODE_ERASE_RUN = 0x02,
            MODE_MAIN_WAIT = 0x03,
            MODE_WRITE_RUN = 0x04
        }

        /// <summary>
        /// Single-byte boot-phase codes: WRITE starts the micro kernel upload and ACK confirms it,
        /// both before and after the transfer.
        /// </summary>
        public enum E_BootCommands : byte
        {
            ACK = 0xAA,
            WRITE = 0x55,
            ERROR = 0xFF
        }

        /// <summary>
        /// The echo block size is fixed here at 128 bytes.
        /// </summary>
        public CProtocolRenesasSH7046(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
            this.echoSize = 128;
        }

        /// <summary>
        /// Opens hardware communication port, sets baudrate
        /// </summary>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        E_RESULT Init(int baudrate)
        {
            // The Open result is returned, but the settings below are applied even if Open failed.
            E_RESULT result = E_RESULT.OK;

            if(!communicationObj.IsOpen())
            {
                result = communicationObj.Open();
            }

            // Fixed at 8 data bits, one stop bit, no parity and no handshake; only the rate comes
            // from the caller.
            communicationObj.Settings = new CSerialPortSettings(baudrate, 8, StopBits.One, Parity.None, Handshake.None);

            requestedBaudrate = communicationObj.BaudRate;

            return result;
        }

        /// <summary>
        /// Open Communication and Sync Baudrate
        /// </summary>
        /// <param name="baudrate"></param>
        public void OpenCommunicationAndSyncBaudrate(int baudrate)
        {
            // The E_RESULT from Init is not checked, so a port that fails to open shows up later
            // as failed sync attempts.
            Init(baudrate);
            
            byte[] response = new byte[1];

            // Up to five tries. Each one writes four zero bytes and succeeds on a single 0x00
            // reply. If all five fail, a DUAGetResponseException is thrown.
            for (int i = 0; i < 5; i++)
            {
                communicationObj.Write(new byte[4], 0, 4);
                
                if(communicationObj.Read(response) == E_RESULT.OK && response[0] == 0x00)
                {
                    return;
                }
            }

            throw new DUAGetResponseException("Cannot sync the baudrate");
        }

        /// <summary>
        /// Used for the micro kernel. It echoes two size bytes, high one first, then echoes the
        /// whole code, then expects one E_BootCommands.ACK (0xAA). Any failed step throws
        /// DUAGetResponseException.
        /// </summary>
        void TransferProgramDataWithEcho(byte[] programmingData)
        {
            // Only the bytes at index 2 and 3 of this size array are sent, so the size is carried
            // in two bytes.
            byte[] progDataSize = CProtocolHelper.GetDataSizeInBytes(programmingData);
            byte lowerOrderByte = progDataSize[3];
            byte higherOrderByte = progDataSize[2];

            byte[] resultByte = new byte[1];

            // The && stops on the first failed echo, so the low byte is not sent if the high byte
            // was not echoed correctly.
            if (Echo(higherOrderByte) == E_RESULT.OK && Echo(lowerOrderByte) == E_RESULT.OK)
            {
                if (Echo(programmingData) != E_RESULT.OK)
                {
                    throw new DUAGetResponseException("Failed to echo");
                }

                // A final ACK byte confirms that the whole transfer was received.
                if(communicationObj.Read(resultByte) != E_RESULT.OK || resultByte[0] != (byte)E_BootCommands.ACK)
                {
                    throw new DUAGetResponseException("Failed to echo the programming data");
                }

                return;
            }

            throw new DUAGetResponseException("Failed to echo size");
        }

        /// <summary>
        /// Writes one byte and returns OK only if the single byte read back equals it; a read
        /// failure or a different byte gives FALSE.
        /// </summary>
        E_RESULT Echo(byte data)
        {
            byte[] result = new byte[1];
            communicationObj.Write(new byte[] { data }, 0, 1);

            if (communicationObj.Read(result) == E_RESULT.OK && data == result[0])
            {
                return E_RESULT.OK;
            }
            
            return E_RESULT.FALSE;
        }

        /// <summary>
        /// Sends data in 128-byte blocks and compares each echoed block with what was sent. For
        /// example, 300 bytes go as two full blocks (i = 0, 128) and a 44-byte tail at i = 256, and
        /// 256 bytes go as one full block and a 128-byte tail.
        /// </summary>
        E_RESULT Echo(byte[] data)
        {
            byte[] echo = new byte[echoSize];
            byte[] dataTemp = new byte[echoSize];

            int dataLength = data.Length;
            int i = 0;

            // The strict > keeps a remainder of exactly echoSize bytes for the tail path below.
            while (i < dataLength && dataLength - i > echoSize)
            {
                if (communicationObj.Write(data, i, echoSize) == E_RESULT.OK)
                {
                    // A copy of the block is needed because SequenceEqual compares whole arrays,
                    // and echo is exactly echoSize long.
                    Array.Copy(data, i, dataTemp, 0, echoSize);

                    if (communicationObj.Read(echo) != E_RESULT.OK || !echo.SequenceEqual(dataTemp))
                    {
                        return E_RESULT.FALSE;
                    }

                    i = i + echoSize;
                }
                else
                {
                    return E_RESULT.FALSE;
                }
            }

            // Everything left after the full blocks, from 1 to echoSize bytes for non-empty data,
            // is sent and compared as one block.
            int lastBytesSize = (dataLength - i);
            byte[] lastBytessWrittenChunk = new byte[lastBytesSize];
            byte[] lastBytessReadChunk = new byte[lastBytesSize];
            Array.Copy(data, i, lastBytessWrittenChunk, 0, lastBytesSize);

            if ((communicationObj.Write(lastBytessWrittenChunk, 0, lastBytesSize) != E_RESULT.OK)
                || communicationObj.Read(lastBytessReadChunk) != E_RESULT.OK
                || !lastBytessWrittenChunk.SequenceEqual(lastBytessReadChunk))
            {
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        /// <summary>
        /// Used for the main kernel and the write program. It writes 4 size bytes, then the code
        /// followed by one checksum byte, and expects E_MainCommands.ACK (0x06). Unlike the echo
        /// transfer, nothing is compared byte by byte.
        /// </summary>
        public void TransferProgramWithoutEcho(byte[] programmingData)
        {
            byte[] progSizeBytes = CProtocolHelper.GetDataSizeInBytes(programmingData);
            // The checksum covers the code followed by the size bytes, in that order, while on the
            // wire the size is sent first.
            byte crc = CProtocolHelper.CalculateChecksum(programmingData.Concat(progSizeBytes).ToArray());

            // Transfer the program/data size
            if (communicationObj.Write(progSizeBytes, 0, 4) == E_RESULT.OK)
            {
                // Count is Length + 1 so that the appended checksum byte is written too.
                E_RESULT result = communicationObj.Write(programmingData.Concat(new byte[] { crc }).ToArray(), 0, programmingData.Length + 1);
                byte[] response = new byte[1];

                if (result == E_RESULT.OK)
                {
                    if (communicationObj.Read(response) != E_RESULT.OK || response[0] != (byte)E_MainCommands.ACK)
                    {
                        throw new DUAGetResponseException("Failed to get ack from TransferProgramWithoutEcho");
                    }

                    return;
                }

                throw new DUASendCommandException("Failed to write data for TransferProgramWithoutEcho");
            }

            throw new DUASendCommandException("Failed to write size for TransferProgramWithoutEcho");
        }

        /// <summary>
        /// Reads and decodes the reply to command. It returns true with the payload, or false on a
        /// data checksum mismatch. A transport failure, an unexpected byte or an ERROR_COMMAND
        /// reply throws. A device error reply also throws, through LogErrorToUser.
        /// </summary>
        private bool CheckResponse(E_MainCommands command, out byte[] resultData)
        {
            byte[] response = new byte[1];
            resultData = new byte[0];
            byte[] dataSize = new byte[1];

            E_ResponseType expectResponseType = GetExpectedResponseType(command);

            if (communicationObj.Read(response) == E_RESULT.OK)
            {
                // 0x80 is checked before the expected type, so it is treated as a generic
                // rejection for every command.
                if (response[0] == (int)E_MainCommands.ERROR_COMMAND)
                {
                    throw new DUASendCommandException(string.Format("Command {0} is incorrect or unacceptable", command));
                }

                // check to verify expected response
                switch (expectResponseType)
                {
                    case E_ResponseType.ACK:

                        // On success resultData is the one-byte ACK itself, not a payload.
                        if (response[0] == (byte)E_MainCommands.ACK)
                        {
                            resultData = response;
                            return true;
                        }
                        else if (response[0] == (int)command + 0x80)
                        {
                            // LogErrorToUser throws on both of its paths, so the return below is
                            // not reached through it.
                            LogErrorToUser();
                            return false;
                        }

                        throw new DUAGetResponseException("Unexpected response from cmd " + command);
                        

                    case E_ResponseType.DATA_RESPONSE:

                        // A data reply starts with the command byte plus 0x10; for STATUS_INQUIRY
                        // (0x4F) it is 0x5F, and for GET_CHECKSUM (0x4B) it is 0x5B.
                        if (response[0] == (int)command + 0x10)
                        {
                            // get the data size
                            if (communicationObj.Read(dataSize) == E_RESULT.OK)
                            {
                                // The size byte allows a payload of 0 to 255 bytes.
                                byte[] data = new byte[dataSize[0]];
                                byte[] crc = new byte[1];

                                // data read
                                if (communicationObj.Read(data) == E_RESULT.OK && communicationObj.Read(crc) == E_RESULT.OK)
                                {
                                    // verify the data
                                     if(CProtocolHelper.VerifyChecksum(new byte[] { response[0] }.Concat(dataSize).ToArray().Concat(data).ToArray(), crc[0]))
                                    {
                                        resultData = data;
                                        return true;
                                    }

                                    return false;
                                }
                                
                                throw new DUAGetResponseException("Failed to read data.");
                            }
                            
                            throw new DUAGetResponseException("Failed to read data size");
                            
                        }
                        
                        throw new DUAGetResponseException("Unexpected response from cmd " + command);
                        

                    // MEMORY_READ also reaches default, so its reply format is not decoded here.
                    case E_ResponseType.UNKNOWN:
                    default:
                        throw new NotImplementedException("Command not yet implemented!");
                }
            }
            
            throw new DUAGetResponseException("Failed to read response command");
        }

        /// <summary>
        /// Reads the error code that follows an error reply, logs its text at DEBUG and always
        /// throws. EnsureDeviceBlank looks for the "Error response" prefix in the message, so that
        /// text must stay as it is.
        /// </summary>
        void LogErrorToUser()
        {
            byte[] errorCode = new byte[1];

            if (communicationObj.Read(errorCode) == E_RESULT.OK)
            {
                logger.Log(this, GetErrorMsg(errorCode[0]), E_DEBUG_LEVEL.DEBUG);
                throw new DUAGetResponseException("Error response " + GetErrorMsg(errorCode[0]));
            }
            else
            {
                throw new DUAGetResponseException("Read error code failed");
            }
        }

        /// <summary>
        /// Closes only an open port, and turns a failed close into DUAException.
        /// </summary>
        public void CleanUp()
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
        /// Sends the boot WRITE byte (0x55), requires the boot ACK (0xAA), then uploads the micro
        /// kernel with the echo transfer.
        /// </summary>
        public void LoadMicroKernel()
        {
            logger.Log(this, "UPSH_MicroKernel", E_DEBUG_LEVEL.INFO);

            byte[] response = new byte[1];
            communicationObj.Write(new byte[] { (byte)E_BootCommands.WRITE }, 0, 1);

            if (!(communicationObj.Read(response) == E_RESULT.OK && response[0] == (byte)E_BootCommands.ACK))
            {
                throw new DUAException("Prepare Writing Micro Kernel Failed");
            }

            TransferProgramDataWithEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.MICROKERNEL).Code);
        }

        /// <summary>
        /// Sends DEVICE_SELECTION built by BuildCommand from deviceCode and expects an ACK reply.
        /// An error reply throws inside CheckResponse, so the bool it returns is not needed here.
        /// </summary>
        public void SelectDevice(byte[] deviceCode)
        {
            byte[] result;
            byte[] command = CProtocolHelper.BuildCommand((byte)E_MainCommands.DEVICE_SELECTION, deviceCode);

            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.DEVICE_SELECTION, out result);

                return;
            }

            throw new DUASendCommandException("Failed to send SelectDevice command to the device");
        }

        /// <summary>
        /// Sends CLOCK_SELECTION with the mode byte as its only parameter and expects an ACK reply.
        /// </summary>
        public void SelectClockMode(E_ClockMode mode)
        {
            byte[] result;

            byte[] commandHeader = CProtocolHelper.BuildCommand((byte)E_MainCommands.CLOCK_SELECTION, new byte[] { (byte)mode });

            if (communicationObj.Write(commandHeader, 0, commandHeader.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CLOCK_SELECTION, out result);

                return;
            }

            throw new DUASendCommandException("Failed to send ClockModeSelection command to the device");
        }

        /// <summary>
        /// The order matters. The device must ACK the command at the old rate, then the local port
        /// is switched, then an ACK byte is sent at the new rate and must come back. It returns
        /// false only if that last handshake fails.
        /// </summary>
        public bool ChangeBaudRate(int baudrate)
        {
            byte[] command = new byte[0];
            byte[] result;

            // Only these four rates have a parameter block. For any other rate, command stays an
            // empty array.
            switch (baudrate)
            {
                case 115200:
                    command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x04, 0x80, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                    break;
                case 57600:
                    command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x02, 0x40, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                    break;
                case 38400:
                    command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x01, 0x80, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                    break;
                case 19200:
                    command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x00, 0xC0, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                    break;
            }

            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CHANGE_BAUDRATE, out result);

                // Switching here, after the device has answered, keeps the command reply on the
                // old rate and the confirmation on the new one.
                communicationObj.BaudRate = baudrate;

                byte[] response = new byte[1];
                if (communicationObj.Write(new byte[] { (byte)E_MainCommands.ACK }, 0, 1) == E_RESULT.OK
                    && communicationObj.Read(response) == E_RESULT.OK && response[0] == (byte)E_MainCommands.ACK)
                {
                    return true;
                }

                return false;
            }
            else
            {
                throw new DUASendCommandException("Failed to send change baudrate command to the device");
            }
        }

        /// <summary>
        /// Sends PROGRAMMING_OR_ERASE and waits for its ACK. If the write fails it throws and the
        /// main kernel is not uploaded; otherwise the main kernel is uploaded with the checksummed,
        /// non-echo transfer.
        /// </summary>
        public void LoadMainKernel()
        {
            logger.Log(this, "UPSH_MainKernel", E_DEBUG_LEVEL.INFO);

            byte[] result;
            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.PROGRAMMING_OR_ERASE }, 0, 1) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.PROGRAMMING_OR_ERASE, out result);
            }
            else
            {
                throw new DUASendCommandException("Failed to send program/erase command to the device");
            }

            TransferProgramWithoutEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.MAINKERNEL).Code);
        }

        /// <summary>
        /// Sends STATUS_INQUIRY and returns true only when the first payload byte is MODE_MAIN_WAIT
        /// (0x03). A checksum mismatch in the reply throws.
        /// </summary>
        private bool VerifyBootStatus()
        {
            byte[] result;

            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.STATUS_INQUIRY }, 0, 1) == E_RESULT.OK)
            {
                if (CheckResponse(E_MainCommands.STATUS_INQUIRY, out result))
                {
                    if (result[0] == (int)E_BootStatus.MODE_MAIN_WAIT)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                {
                    throw new DUAGetResponseException("Failed to get VerifyBootStatus response from the device");
                }
            }
            else
            {
                throw new DUASendCommandException("Failed to send VerifyBootStatus command to the device");
            }
        }

        /// <summary>
        /// Turns any status other than MODE_MAIN_WAIT into DUAException.
        /// </summary>
        public void EnsureBootStatusVerified()
        {
            if (!VerifyBootStatus())
            {
                throw new DUAException("Boot status not MODE_MAIN_WAIT status");
            }
        }

        /// <summary>
        /// Sends CHECK_BLANK; an ACK means blank, and an error reply throws from LogErrorToUser.
        /// </summary>
        private void CheckBlank()
        {
            byte[] result;

            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.CHECK_BLANK }, 0, 1) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CHECK_BLANK, out result);

                return;
            }
            
            throw new DUASendCommandException("Failed to send check blank command  to the device");
        }

        /// <summary>
        /// Matches on the message text from LogErrorToUser: a device error reply becomes "Device is
        /// not erased", and other response failures are rethrown unchanged.
        /// </summary>
        public void EnsureDeviceBlank()
        {
            try
            {
                CheckBlank();
            }
            catch(DUAGetResponseException ex)
            {
                if(ex.Message.Contains("Error response"))
                {
                    throw new DUAException("Device is not erased");
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the payload of the GET_CHECKSUM data reply as it was received. Its length is set
        /// by the size byte the device sends.
        /// </summary>
        public byte[] GetDeviceCheckSum()
        {
            byte[] result;

            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.GET_CHECKSUM }, 0, 1) == E_RESULT.OK)
            {
                if (CheckResponse(E_MainCommands.GET_CHECKSUM, out result))
                {
                    return result;
                }
                else
                {
                    throw new DUAGetResponseException("Failed to get the checksum from the device");
                }
            }
            else
            {
                throw new DUASendCommandException("Failed to send the getChecksum command to the device");
            }
        }

        /// <summary>
        /// Sends the single PROGRAMMING_SELECTION byte and expects an ACK reply.
        /// </summary>
        public void EnterProgrammingMode()
        {
            byte[] programmingSelectionByte = new byte[1] { (byte)E_MainCommands.PROGRAMMING_SELECTION };
            byte[] result;

            if (communicationObj.Write(programmingSelectionByte, 0, programmingSelectionByte.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.PROGRAMMING_SELECTION, out result);

                return;
            }
            
            throw new DUASendCommandException("Failed to send enter programming selection command to the device");
        }

        /// <summary>
        /// Uploads the write program with no command byte first. This differs from LoadMainKernel,
        /// which first sends PROGRAMMING_OR_ERASE.
        /// </summary>
        public void LoadWriteProgram()
        {
            logger.Log(this, "UPSH_WriteProgram", E_DEBUG_LEVEL.INFO);
            TransferProgramWithoutEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.WRITEPROGRAM).Code);
        }

        /// <summary>
        /// Sends one page as a full write frame of 0x50, the address from page.Start, the data and
        /// a checksum, and expects an ACK reply.
        /// </summary>
        public void WriteData(Parser.Page page)
        {
            E_MainCommands writeCommand = E_MainCommands.WRITE;

            byte[] data = page.Data.ToArray();

            // The overload is chosen by the compile-time type of page.Start.
            byte[] writeCommandHeader = BuildWriteCommand(page.Start, data);

            if (communicationObj.Write(writeCommandHeader, 0, writeCommandHeader.Length) == E_RESULT.OK)
            {
                byte[] result;
                CheckResponse(writeCommand, out result);
                
                return;
            }

            throw new DUASendCommandException("Failed to send write command to the device");
        }

        /// <summary>
        /// Sends a fixed WRITE frame with an all-0xFF address, no data and a fixed last byte, then
        /// expects an ACK reply like a normal page write.
        /// </summary>
        public void FinishWrite()
        {
            E_MainCommands writeCommand = E_MainCommands.WRITE;

            byte[] toSend = new byte[] { (byte)writeCommand, 0xFF, 0xFF, 0xFF, 0xFF, 0xB4 };

            if (communicationObj.Write(toSend, 0, toSend.Length) == E_RESULT.OK)
            {
                byte[] result;
                CheckResponse(writeCommand, out result);
                return;
            }

            throw new DUASendCommandException("Failed to send finish writing command to the device");
        }

        /// <summary>
        /// Maps each command to the reply layout CheckResponse must read. A command added to
        /// E_MainCommands but not listed here falls to UNKNOWN and makes CheckResponse throw
        /// NotImplementedException.
        /// </summary>
        E_ResponseType GetExpectedResponseType(E_MainCommands command)
        {
            E_ResponseType returnValue;

            switch (command)
            {
                case E_MainCommands.ACK:
                case E_MainCommands.DEVICE_SELECTION:
                case E_MainCommands.CLOCK_SELECTION:
                case E_MainCommands.CHANGE_BAUDRATE:
                case E_MainCommands.PROGRAMMING_OR_ERASE:
                case E_MainCommands.PROGRAMMING_SELECTION:
                case E_MainCommands.CHECK_BLANK:
                case E_MainCommands.WRITE:
                    returnValue = E_ResponseType.ACK;
                    break;
                case E_MainCommands.DEVICECODE_INQUIRY:
                case E_MainCommands.PROG_UNIT:
                case E_MainCommands.GET_CHECKSUM:
                case E_MainCommands.STATUS_INQUIRY:
                    returnValue = E_ResponseType.DATA_RESPONSE;
                    break;
                case E_MainCommands.MEMORY_READ:
                    returnValue = E_ResponseType.MEMORY_READ;
                    break;
                default:
                    returnValue = E_ResponseType.UNKNOWN;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a code with no entry.
        /// </summary>
        private String GetErrorMsg(byte errorCode)
        {
            return ErrorCodeDictionary[errorCode];
        }

        /// <summary>
        /// Builds the write frame from an address that is already serialized; the address bytes are
        /// used as given and their length is not checked.
        /// </summary>
        public static byte[] BuildWriteCommand(byte[] address, byte[] data)
        {
            // The checksum covers the command byte, the address and the data, and is appended
            // last. A 128-byte page with a 4-byte address gives 1 + 4 + 128 + 1 = 134 bytes.
            byte[] cmdHeader = new byte[] { (byte)E_MainCommands.WRITE };
            byte[] request = cmdHeader.Concat(address).Concat(data).ToArray();
            byte checksum = CProtocolHelper.CalculateChecksum(request);

            return request.Concat(new byte[] { checksum }).ToArray();
        }

        /// <summary>
        /// Same frame as the byte[] overload, with the address turned into 4 bytes by IntTo4Bytes.
        /// </summary>
        public static byte[] BuildWriteCommand(uint address, byte[] data)
        {
            byte[] cmdHeader = new byte[] { (byte)E_MainCommands.WRITE };
            byte[] addr = CProtocolHelper.IntTo4Bytes(address);
            byte[] request = cmdHeader.Concat(addr).Concat(data).ToArray();
            byte checksum = CProtocolHelper.CalculateChecksum(request);

            return request.Concat(new byte[] { checksum }).ToArray();
        }
    }
}
