using System.Linq;
using System.IO.Ports;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using System.Threading;
using DataProtocol.Protocol.ProtocolInterface;
using System;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// Implementation of the ROM monitor communication protocol specification, version 1.01.
    /// </summary>
    public class CProtocolRamMonitorNordavia : IProtocolRamMonitorNordavia
    {
        /// <summary>
        /// enum naming standard communcation commands
        /// </summary>
        public enum commands
        {
            /// <summary>
            /// Command bytes are the ASCII codes of these characters, cast to byte when sent. Case
            /// matters, so 'E' (0x45) and 'e' (0x65) are different commands.
            /// </summary>
            initEeprom = 'C',
            writeEeprom = 'E',
            writeRam = 'F',
            initEepromCompletion = 'G',
            read1Byte = 'I',
            flashContr = 'K',
            softwareExtID = 'L',
            readFromRam = 'R',
            softwareID = 'V',
            checkerMode = 'a',
            read16Bytes = 'e',
            softwareVersion = 'z',
            realTimeClock = 'r',
        }

        /// <summary>
        /// enum naming possible actions with the real time clock
        /// </summary>
        private enum realClockAction : byte
        {
            /// <summary>
            /// This is the first payload byte of the 'r' command. ReadRealTimeClock sends an
            /// all-zero payload, so its first byte is read.
            /// </summary>
            read = 0,
            write = 1,
        }

        #region protected members
        /// <summary>
        /// Data to send to the protocol to perform an action.
        /// </summary>
        protected byte[] DataStream;
        /// <summary>
        /// Communication object for the protocol handler.
        /// </summary>
        protected ICommunication CommunicationObj;

        /// <summary>
        /// generic logging object
        /// </summary>
        protected CLogger Logger;
        #endregion

        /// <summary>
        /// The constructor for the protocol handler.
        /// </summary>
        /// <param name="_Communication">The communication object used for the protocol.</param>
        public CProtocolRamMonitorNordavia(ICommunication _Communication, CLogger _Logger)
        {
            this.CommunicationObj = _Communication;
            this.Logger = _Logger;
        }

        /// <summary>
        /// Initialize the protocol handler, for specification 1.01.
        /// </summary>
        /// <returns>OK - if the specification has been respected, FALSE else.</returns>
        public E_RESULT ProtocolInit()
        {
            E_RESULT ret = E_RESULT.OK;

            // An already open port is kept and counts as OK. Otherwise the result is that of Open.
            if (!CommunicationObj.IsOpen())
                ret = CommunicationObj.Open();

            // Line settings are 9600 baud, 8 data bits, even parity, one stop bit and no
            // handshake. They are assigned after the open attempt, whether or not it succeeded.
            CommunicationObj.Settings = new CSerialPortSettings(9600, 8, StopBits.One, Parity.Even, Handshake.None);

            return ret;
        }

        #region Nonstandard Commands
        /// <summary>
        /// Send the "E" command to the Board. 
        /// </summary>
        /// <param name="addr">address of the EEPROM memory</param>
        /// <param name="data">data to store at the EEPROM address</param>
        public virtual E_RESULT ProtocolEEpromWrite(UInt32 addr, byte data)
        {
            //create data
            byte[] transformedData;
            // Only the low 16 bits of addr are sent, low byte first. For example addr 0x1234 with
            // data 0xAB gives the payload {0x34, 0x12, 0xAB}.
            transformedData = new byte[] { (byte)addr, (byte)(addr >> 8), data };

            return (SendCommand((byte)commands.writeEeprom, transformedData));
        }

        /// <summary>
        /// Check the acknowledgment after the sending of a EEPROMWrite_Send.
        /// </summary>
        /// <returns>The result of the function</returns>
        public E_RESULT CheckWriteEepromAck(int retryTimeout = 1)
        {
            return CommandAckChecking((byte)commands.writeEeprom, retryTimeout);
        }

        /// <summary>
        /// Send the read info command to the board, and construct a number from the result following the specification documentation.
        /// </summary>
        /// <param name="readInfoData">The answer from the board of the read info command.</param>
        /// <returns>OK - if the command succeed, FALSE else.</returns>
        public E_RESULT ReadInfo(ref ushort readInfoData)
        {
            CommunicationObj.SuppressLogMessage = true;
            E_RESULT res = ReadSoftwareID_Send();
            if (res == E_RESULT.OK)
            {
                byte[] data;
                res = ReadSoftwareID_Result(out data);
                // Reply bytes come low then high, so {0x34, 0x12} gives 0x1234. On any failure
                // readInfoData keeps the caller's value.
                if (res == E_RESULT.OK)
                    readInfoData = (UInt16)(data[0] + (data[1] << 8));
            }
            CommunicationObj.SuppressLogMessage = false;
            return res;
        }

        /// <summary>
        /// Send the extended read info command to the board, and construct a number from the result following the specification documentation.
        /// </summary>
        /// <param name="readInfoData">The answer from the board of the extended read info command.</param>
        /// <returns>OK - if the command succeed, FALSE else.</returns>
        public E_RESULT ReadInfoExt(ref UInt32 readInfoData)
        {
            CommunicationObj.SuppressLogMessage = true;
            E_RESULT res = ReadSoftwareExtID_Send();
            if (res == E_RESULT.OK)
            {
                byte[] data;
                res = ReadSoftwareExtID_Result(out data);
                // Four bytes are combined lowest first, so {0x78, 0x56, 0x34, 0x12} gives
                // 0x12345678. The uint casts keep the shifts unsigned, so a top byte of 0x80 or
                // more is not sign-extended. On failure readInfoData is left as passed in.
                if (res == E_RESULT.OK)
                    readInfoData = data[0] + ((uint)data[1] << 8) + ((uint)data[2] << 16) + ((uint)data[3] << 24);
            }
            CommunicationObj.SuppressLogMessage = false;
            return res;
        }

        /// <summary>
        /// Send the read 1 byte command to the Board. 
        /// </summary>
        /// <param name="addr">address of the 1 byte station to read</param>
        /// <returns>The result of the function</returns>
        public E_RESULT Read1bCommand_Send(UInt32 addr)
        {
            byte[] DataOriginArray;
            // The address is 16 bits, low byte first, and higher bits of addr are dropped.
            DataOriginArray = new byte[] { (byte)addr, (byte)(addr >> 8) };

            return (SendCommand((byte)commands.read1Byte, DataOriginArray));
        }

        /// <summary>
        /// Check the acknowledgment of the read 1 byte command and read the value.
        /// </summary>
        /// <returns>The result of the function</returns>
        public E_RESULT Read1bCommand_Result(out byte[] Data, int retryTimeout = 1)
        {
            // The reply is 3 bytes: command, one data byte, checksum.
            return ReadCommandData((byte)commands.read1Byte, out Data, 1, retryTimeout);
        }

        /// <summary>
        /// Send the read 16 bytes command to the Board. 
        /// </summary>
        /// <param name="addr">address of the first byte to read</param>
        /// <returns>The result of the function</returns>
        public E_RESULT Read16bCommand_Send(UInt32 addr)
        {
            byte[] DataOriginArray;
            DataOriginArray = new byte[] { (byte)addr, (byte)(addr >> 8) };

            return (SendCommand((byte)commands.read16Bytes, DataOriginArray));
        }

        /// <summary>
        /// Check the acknowledgment of the read 16 bytes command and read the values.
        /// </summary>
        /// <returns>The result of the function</returns>
        public E_RESULT Read16bCommand_Result(out byte[] Data, int retryTimeout = 1)
        {
            // The reply is 18 bytes: command, 16 data bytes, checksum.
            return ReadCommandData((byte)commands.read16Bytes, out Data, 16, retryTimeout);
        }

        /// <summary>
        /// Send the EEPROM Init Command to the Board 
        /// </summary>
        /// <returns>The result of the function</returns>
        public E_RESULT ProtocolEEPROMWriteInitCommand(int retryTimeout = 1)
        {
            // With a limit of 1 the loop body runs once. Further attempts come only from the
            // retryTimeout reads inside the ack check.
            const int MaxIterationCount = 1;
            E_RESULT Res = E_RESULT.FALSE;
            int iter = 0;


            do
            {
                Logger.Log(this, ".", false);

                Res = SendCommand((byte)commands.initEeprom, new byte[] { });
                // Only FALSE stops here. Any other non-OK send result still goes on to the ack
                // check.
                if (Res == E_RESULT.FALSE)
                    return Res;

                Res = CheckInitCommandAck(retryTimeout);
                iter++;
            }
            while (Res != E_RESULT.OK && iter < MaxIterationCount);
            return Res;
        }

        /// <summary>
        /// Does the Initialization complete to the Board.
        /// </summary>
        /// <returns></returns>
        public INIT_STATUS ProtocolEEPROMInitCompletionCommand(int retryTimeout = 1)
        {
            //---------------
            //Send the initialization command and checks if the board got it 
            //---------------
            E_RESULT ret = E_RESULT.FALSE;
            INIT_STATUS result = INIT_STATUS.FALSE;

            // The command is sent once, and the loop only repeats the ack read.
            ret = SendCommand((byte)commands.initEepromCompletion, new byte[] { });

            int currentRetryCount = 0;
            do
            {
                if (ret == E_RESULT.FALSE)
                    return INIT_STATUS.FALSE;
                // Each pass reads the ack with a single read attempt. retryTimeout bounds the
                // number of passes, and at least one pass runs.
                ret = CheckInitCompletionCommandAck(out result, 1);
                currentRetryCount++;
            } while (ret != E_RESULT.OK && currentRetryCount < retryTimeout);

            // A BUSY status counts as a successful ack, so it ends the loop and is handed back for
            // the caller to poll again.
            return result;
        }

        /// <summary>
        /// Send the "F" command in RAM. 
        /// </summary>
        /// <param name="addr">address of the RAM memory</param>
        /// <param name="data">data to store at the RAM address. Array has a limited number of data depending on specification and is 16 for USBD/USBK, 32 for USBL.</param>
        /// <returns>The result of the function</returns>
        public E_RESULT ProtocolRamWrite(int addr, byte[] data)
        {
            //create data
            byte[] transformedData;
            // The 16-bit address goes first, low byte first, then the data as given. The data
            // length is not checked here, and SendCommand's length byte wraps once the payload
            // passes 253 bytes.
            transformedData = new byte[] { (byte)(addr), (byte)(addr >> 8) };
            transformedData = transformedData.Concat(data).ToArray();

            return (SendCommand((byte)commands.writeRam, transformedData));
        }


        /// <summary>
        /// Check the acknowledgment after the sending of a RAMWrite_Send.
        /// </summary>
        /// <returns>The result of the function</returns>
        public E_RESULT CheckRamWriteAck(int retryTimeout = 1)
        {
            return CommandAckChecking((byte)commands.writeRam, retryTimeout);
        }


        /// <summary>
        /// Send the read RAM command to the Board. 
        /// </summary>
        /// <param name="addr">address of the RAM memory</param>
        /// <returns>The result of the function</returns>
        public E_RESULT ReadRAMCommand_Send(int addr)
        {
            byte[] DataOriginArray;
            DataOriginArray = new byte[] { (byte)addr, (byte)(addr >> 8) };

            return (SendCommand((byte)commands.readFromRam, DataOriginArray));
        }

        /// <summary>
        /// Check the acknowledgment of the read RAM command and read the value.
        /// </summary>
        /// <param name="Data">Array that save our RAM Data with a 16 field. 0 means empty. The length of the incoming RAM will vary. First field on the left corresponds to the LWS.</param>
        /// <returns>The result of the function</returns>
        public E_RESULT ReadRAMCommand_Result(out byte[] Data, int retryTimeout = 1)
        {
            // This always expects 16 data bytes, so the reply must be exactly 18 bytes.
            return ReadCommandData((byte)commands.readFromRam, out Data, 16, retryTimeout);
        }

        /// <summary>
        /// Cleans up the assigned Hardware          
        /// </summary>
        public E_RESULT CleanUp()
        {
            // A port that is already closed counts as success.
            if (CommunicationObj.IsOpen())
            {
                if (CommunicationObj.Close() == E_RESULT.FALSE)
                {
                    return E_RESULT.FALSE;
                }
            }
            return E_RESULT.OK;
        }

        #endregion

        #region Read functions

        /// <summary>
        /// Send the read SW Version ID command to the Board. 
        /// </summary>
        /// <returns>The result of the function</returns>
        protected E_RESULT ReadSoftwareID_Send()
        {
            return (SendCommand((byte)commands.softwareID, new byte[] { }));
        }

        /// <summary>
        /// Send the read SW Version Ext ID command to the Board. 
        /// </summary>
        /// <returns>The result of the function</returns>
        protected E_RESULT ReadSoftwareExtID_Send()
        {
            return (SendCommand((byte)commands.softwareExtID, new byte[] { }));
        }

        /// <summary>
        /// Check the acknowledgment of the read SW Version ID command and read the value.
        /// </summary>
        /// <param name="Data">command with size 2 received, response to read SW Version ID command. First one is the low, second one the hi byte.</param>
        /// <returns>The result of the function</returns>
        protected E_RESULT ReadSoftwareID_Result(out byte[] Data, int retryTimeout = 1)
        {
            // Two data bytes arrive, low byte first, and ReadInfo combines them.
            return ReadCommandData((byte)commands.softwareID, out Data, 2, retryTimeout);
        }

        /// <summary>
        /// Check the acknowledgment of the read SW Version Ext ID command and read the value.
        /// </summary>
        /// <param name="Data">command with size 4 received, response to read SW Version Ext ID command. First one is the low, last one the hi byte.</param>
        /// <returns>The result of the function</returns>
        protected E_RESULT ReadSoftwareExtID_Result(out byte[] Data, int retryTimeout = 1)
        {
            // Four data bytes arrive, lowest byte first, and ReadInfoExt combines them.
            return ReadCommandData((byte)commands.softwareExtID, out Data, 4, retryTimeout);
        }
        #endregion

        #region U-Protocol

        /// <summary>
        /// Check the acknowledgment of the EEPROM init command from the Board.
        /// </summary>
        /// <returns>The result of the function</returns>
        private E_RESULT CheckInitCommandAck(int retryTimeout = 1)
        {
            E_RESULT ret = E_RESULT.OK;
            if (CommandAckChecking((byte)commands.initEeprom, retryTimeout) == E_RESULT.OK)
                ret = E_RESULT.OK;
            else
            {
                ret = E_RESULT.FALSE;
                // There is a 1 s pause after a failed ack before the caller sends again.
                Thread.Sleep(1000);
            }


            return ret;
        }

        private E_RESULT CheckInitCompletionCommandAck(out INIT_STATUS initStatus, int retryTimeout = 1)
        {
            E_RESULT ret = E_RESULT.FALSE;
            byte[] Data;

            if (ReadCommandData((byte)commands.initEepromCompletion, out Data, 1, retryTimeout) == E_RESULT.OK)
            {
                // The status byte is cast without a check, so a value outside INIT_STATUS passes
                // through as a raw number.
                initStatus = (INIT_STATUS)Data[0];

                // BUSY still returns OK after a 1 s pause, which leaves the retry decision to the
                // caller.
                if (initStatus == INIT_STATUS.BUSY)
                    Thread.Sleep(1000);

                ret = E_RESULT.OK;
            }
            else
            {
                // initStatus must be set on every path because it is an out parameter. A failed
                // read reports FALSE.
                initStatus = INIT_STATUS.FALSE;
                ret = E_RESULT.FALSE;
                Thread.Sleep(1000);
            }

            return ret;
        }

        /// <summary>
        /// send the eeprom write command U 
        /// </summary>
        /// <param name="timeout">maximum number of attempts</param>
        /// <returns>E_RESULT of the Command</returns>
        public E_RESULT ProtocolEEPROMWriteUCommand(int timeout)
        {
            E_RESULT result = E_RESULT.OK;
            int iter = 0;

            // This frame is written raw, not through SendCommand. The last byte is zero while the
            // checksum is computed, so it adds nothing and the checksum covers bytes 0 to 6 only.
            DataStream = new byte[] { 0x07, 0x21, 0x55, 0x80, 0x25, 0x00, 0x00, 0x00 };
            DataStream[7] = CalculateChecksum(DataStream);
            // timeout counts attempts, not time. At least one attempt runs, and a write returning
            // FALSE ends the method at once. Each failed ack already waits 1 s in
            // CheckUCommandAck.
            do
            {
                Logger.Log(this, ".", false);

                result = CommunicationObj.Write(DataStream, 0, DataStream.Length);
                if (result == E_RESULT.FALSE)
                    return result;

                result = CheckUCommandAck();
                iter++;
            }
            while (result != E_RESULT.OK && iter < timeout);
            return result;
        }

        /// <summary>
        /// send the eeprom write command Long A 
        /// </summary>
        /// <param name="retryTimeout">how many retries are acceptable </param>
        /// <returns>E_RESULT of the Command</returns>
        public E_RESULT ProtocolEEPROMWriteLongACommand(int retryTimeout = 1)
        {
            // The long form sends one payload byte, 0x02, and the short form sends an empty
            // payload. Both use the 'a' command.
            byte[] activationByte = new byte[] { 0x02 };
            return WriteACommand(activationByte, retryTimeout);
        }

        /// <summary>
        /// send the eeprom write command Short A 
        /// </summary>
        /// <param name="retryTimeout">how many retries are acceptable </param>
        /// <returns>E_RESULT of the Command</returns>
        public E_RESULT ProtocolEEPROMWriteShortACommand(int retryTimeout = 1)
        {
            return WriteACommand(new byte[] { }, retryTimeout);
        }
        #endregion

        #region Misc Commands
        /// <summary>
        /// Read the software version of the board (include UDI, UPE, soft and board ids.
        /// </summary>
        /// <param name="Data">a ten byte array containing all the read results</param>
        /// <returns></returns>
        public E_RESULT ReadSWVersion(out byte[] Data)
        {
            CommunicationObj.SuppressLogMessage = true;

            E_RESULT res = SendCommand((byte)commands.softwareVersion, new byte[] { });
            if (res == E_RESULT.OK)
                res = ReadCommandData((byte)commands.softwareVersion, out Data, 10);
            else
                Data = new byte[] { };

            CommunicationObj.SuppressLogMessage = false;
            return res;
        }
        #endregion

        /// <summary>
        /// read the realtime clock of the board
        /// </summary>
        /// <returns>real time clock class object</returns>
        public RCClock ReadRealTimeClock()
        {
            RCClock value = null;
            byte[] dataBuffer;
            // These are seven zero bytes. The first is realClockAction.read, and the total matches
            // the length of the write payload.
            byte[] sentBytes = new byte[7];


            // Failures are thrown as exceptions instead of returned as E_RESULT, so this method
            // never returns null.
            if (SendCommand((byte)commands.realTimeClock, sentBytes) == E_RESULT.OK)
            {
                // The reply carries 8 data bytes, and RCClock rejects any other length.
                if (ReadCommandData((byte)commands.realTimeClock, out dataBuffer, 8) == E_RESULT.OK)
                {
                    value = new RCClock(dataBuffer);
                }
                else
                    throw new DUAGetResponseException("Error during command reading process.");
            }
            else
                throw new DUASendCommandException("Error during command sending process.");

            return value;
        }

        /// <summary>
        /// write the realtime clock of the board
        /// </summary>
        public void WriteRealTimeClock(RCClock clockValue)
        {
            byte[] dataBuffer;
            // The payload is action, year, month, day, week day, hour, minute, so seconds and
            // state are not sent. A null clockValue throws NullReferenceException here.
            byte[] sentBytes = new byte[] { (byte)realClockAction.write, clockValue.Year, clockValue.Month, clockValue.Day, clockValue.WeekDay, clockValue.Hour, clockValue.Minute };


            if (SendCommand((byte)commands.realTimeClock, sentBytes) == E_RESULT.OK)
            {
                // The 8-byte reply is only validated, and its content is discarded.
                if (ReadCommandData((byte)commands.realTimeClock, out dataBuffer, 8) != E_RESULT.OK)
                    throw new DUAGetResponseException("Error during command reading process.");
            }
            else
                throw new DUASendCommandException("Error during command sending process.");
        }

     

        /// <summary>
        /// Check the acknowledgment of the U command from the Board.
        /// </summary>
        /// <returns>The result of the function</returns>
        private E_RESULT CheckUCommandAck()
        {
            // The U reply is a fixed 3 bytes with no length byte.
            byte[] RxData;
            RxData = new byte[3];

            CommunicationObj.SuppressLogMessage = true;

            E_RESULT ret = CommunicationObj.Read(RxData);

            CommunicationObj.SuppressLogMessage = false;

            switch (ret)
            {
                // A timeout fails without the 1 s pause that other failures get.
                case E_RESULT.TIMEOUT:
                    return E_RESULT.FALSE;
                case E_RESULT.OK:
                    //Check the CS for the write U command
                    byte[] TxData;
                    // TxData[2] stays 0, so the expected checksum is 0xFF minus (b0 + b1) modulo
                    // 256. For 0x21 and 0x55 that is 0xFF - 0x76 = 0x89.
                    TxData = new byte[3];
                    TxData[0] = RxData[0];
                    TxData[1] = RxData[1];

                    // The reply must repeat bytes 1 and 2 of the frame sent by
                    // ProtocolEEPROMWriteUCommand.
                    if ((RxData[0] == 0x21) && (RxData[1] == 0x55) && (RxData[2] == CalculateChecksum(TxData)))
                        ret = E_RESULT.OK;
                    else
                    {
                        ret = E_RESULT.FALSE;
                        Thread.Sleep(1000);
                    }
                    break;
                default:
                    ret = E_RESULT.FALSE;
                    Thread.Sleep(1000);
                    break;
            }
            return ret;
        }

        private E_RESULT WriteACommand(byte[] activationByte, int retryTimeout = 1)
        {
            Logger.Log(this, "UPE_CheckerMode", E_DEBUG_LEVEL.INFO);
            // The ack is read only if the send returned OK.
            E_RESULT ret = WriteACommand_Send(activationByte);

            if (ret == E_RESULT.OK)
                ret = WriteACommand_Result(retryTimeout);
            return ret;
        }

        /// <summary>
        /// Send the "a" command to the Board
        /// </summary>
        /// <returns>The result of the function</returns>
        private E_RESULT WriteACommand_Send(byte[] innerByte)
        {
            return (SendCommand((byte)commands.checkerMode, innerByte));
        }
        /// <summary>
        /// Check the acknowledgment of the "a" command.
        /// </summary>
        /// <returns>The result of the function</returns>
        private E_RESULT WriteACommand_Result(int retryTimeout = 1)
        {
            return CommandAckChecking((byte)commands.checkerMode, retryTimeout);
        }

        /// <summary>
        /// Checksum of the protocol: 0xFF minus the sum of all bytes modulo 256.
        /// </summary>
        /// <param name="data">Data</param>
        protected byte CalculateChecksum(byte[] data)
        {
            // The result is 0xFF minus the low byte of the sum, so all bytes plus the checksum add
            // to 0xFF modulo 256. For example {0x03, 0x56} sums to 0x59 and gives 0xA6. This is
            // one less than CProtocolHelper.CalculateChecksum, which makes the total 0 instead.
            uint Checksum = 0;
            foreach (byte dataByte in data) Checksum += dataByte;
            Checksum = 0xFF - (Checksum % 0x100);
            return ((byte)Checksum);
        }

        #region Communication command

        /// <summary>
        /// Builds a frame (length, command, data, checksum) and writes it to the board.
        /// </summary>
        /// <param name="command">the command byte</param>
        /// <param name="data">the command data</param>
        protected E_RESULT SendCommand(byte command, byte[] data)
        {
            // The length byte is the payload size plus 2 and wraps above a 253-byte payload. The
            // frame is length, command, payload, checksum, and the checksum covers all three. A
            // 3-byte payload gives length 5 and a 6-byte frame.
            byte L1 = (byte)(data.Length + 2);

            byte[] Data;
            Data = new byte[] { L1, command };
            Data = Data.Concat(data).ToArray();

            Data = Data.Concat(new byte[] { CalculateChecksum(Data) }).ToArray();

            return CommunicationObj.Write(Data, 0, Data.Length);
        } //SendCommand()

        /// <summary>
        /// Reads and checks the acknowledgment of a command that returns no data.
        /// </summary>
        /// <param name="command">the expected command byte</param>
        /// <returns>OK - if a valid acknowledgment was read, FALSE else.</returns>
        protected E_RESULT CommandAckChecking(byte command, int retryTimeout = 1)
        {
            byte[] data;
            // An ack carries no data, so the reply is 2 bytes: command and checksum.
            return ReadCommandData(command, out data, 0, retryTimeout);
        } //CommandAckChecking()


        /// <summary>
        /// Reads the answer to a command, checks its command byte and checksum and extracts its data.
        /// </summary>
        /// <param name="command">the expected command byte</param>
        /// <param name="data">receives the data of the answer</param>
        /// <param name="length">the number of data bytes expected</param>
        /// <returns>OK - if a valid answer was read, FALSE else.</returns>
        protected E_RESULT ReadCommandData(byte command, out byte[] data, int length, int retryTimeout = 1)
        {
            // Replies have no length byte. They are the command, length data bytes, then the
            // checksum.
            var responseLength = (length + 2);

            byte[] RxData;
            RxData = new byte[responseLength];

            // On failure data is still a zero-filled array of the requested length, never null.
            data = new byte[length];

            E_RESULT ret;

            int currentRetryCount = 0;
            // Only TIMEOUT is retried, reusing the same buffer. The condition uses <, so
            // retryTimeout is the total number of reads, and 0 or 1 both mean one read.
            do
            {
                // A dot is logged for each retry, but not for the first read.
                if (currentRetryCount > 0)
                    Logger.Log(this, ".", false);
                CommunicationObj.SuppressLogMessage = true;
                ret = CommunicationObj.Read(RxData);
                CommunicationObj.SuppressLogMessage = false;
                currentRetryCount++;
            } while (ret == E_RESULT.TIMEOUT && currentRetryCount < retryTimeout);

            if (ret != E_RESULT.OK)
            {
                return E_RESULT.FALSE;
            }
            else
            {
                byte RX_CS;

                // The checksum byte is taken before the last byte is zeroed. Zeroing makes that
                // byte add nothing, so the check covers command and data only.
                RX_CS = RxData.Last();

                RxData[RxData.Length - 1] = 0;
                // The command byte must echo the one sent.
                if ((RX_CS != CalculateChecksum(RxData)) || (command != RxData[0]))
                {
                    return E_RESULT.FALSE;
                }
                else
                {
                    // The copy skips the command byte and leaves out the checksum.
                    Buffer.BlockCopy(RxData, 1, data, 0, length);
                }
                return E_RESULT.OK;
            }
        }

        #endregion

        #region FMB Flash Controller functions

        /// <summary>
        /// send a command to erase a certain eeprom bank of the board
        /// </summary>
        /// <param name="flashBank">the target bank that is to be erased</param>
        /// <returns>the result of the send operation</returns>
        public E_RESULT ProtocolFlashErase_Send(FLASH_BANK flashBank)
        {
            // The first payload byte selects the 'K' sub-operation. This class uses 0 for erase, 1
            // for write, 2 for read and 3 for CRC read.
            byte[] data = new byte[] { 0, (byte)flashBank };
            return (SendCommand((byte)commands.flashContr, data));
        }

        /// <summary>
        /// read the board's answer to a flash eraser command
        /// </summary>
        /// <returns>the result of the erasure command</returns>
        public E_RESULT ProtocolFlashErase_Result(int retryTimeout = 1)
        {
            byte[] data;

            E_RESULT ret = ReadCommandData((byte)commands.flashContr, out data, 1, retryTimeout);

            if (ret == E_RESULT.OK)
            {
                // Only a status byte of 0 counts as success.
                if (data[0] == 0)
                    return E_RESULT.OK;
                else
                    return E_RESULT.FALSE;
            }
            else
                return ret;
        }

        /// <summary>
        /// Send the command to read the eeprom of the board
        /// </summary>
        /// <param name="addr">the address to read from</param>
        /// <param name="flashBank">the target eeprom bank on the board</param>
        /// <param name="blockSize">the number of bytes to read</param>
        /// <returns>E_RESULT indicating the state of the function post send</returns>
        public E_RESULT ProtocolFlashRead_Send(UInt32 addr, FLASH_BANK flashBank, UInt32 blockSize = 4)
        {
            // blockSize is cut to one byte and the address to 16 bits, low byte first. The payload
            // is {2, bank, size, addr low, addr high}.
            byte[] data = new byte[] { 2, (byte)flashBank, (byte)blockSize, (byte)(addr), (byte)(addr >> 8) };
            return (SendCommand((byte)commands.flashContr, data));
        }

        /// <summary>
        /// read the data read from the eeprom on the board
        /// </summary>
        /// <param name="Data">variable that receives the data from the board</param>
        /// <returns></returns>
        public E_RESULT ProtocolFlashRead_Result(out byte[] Data, UInt32 blockSize = 4, int retryTimeout = 1)
        {
            return ReadCommandData((byte)commands.flashContr, out Data, (int)blockSize, retryTimeout);
        }

        /// <summary>
        /// the function constructs the command and sends it to the board - flash write command
        /// </summary>
        /// <param name="addr">flash address to write to</param>
        /// <param name="data">data to write (must be 4 bytes long) </param>
        /// <param name="flashBank">the bank to send the command to</param>
        /// <returns></returns>
        public E_RESULT ProtocolFlashWrite_Send(UInt32 addr, byte[] data, FLASH_BANK flashBank)
        {
            // Wrong-sized data is rejected before anything is sent.
            if (data.Length != 4)
                return E_RESULT.FALSE;

            // The payload is 8 bytes: sub-operation 1, bank, the 16-bit address low byte first,
            // then the 4 data bytes. The frame length byte is 10.
            byte[] dataToSend = new byte[] { 1, (byte)flashBank, (byte)(addr), (byte)(addr >> 8) };
            dataToSend = dataToSend.Concat(data).ToArray();

            return (SendCommand((byte)commands.flashContr, dataToSend));
        }

        /// <summary>
        /// read the board's answer to a flash write command
        /// </summary>
        /// <param name="retryTimeout">how many retries are acceptable</param>
        /// <returns></returns>
        public E_RESULT ProtocolFlashWrite_Result(int retryTimeout = 1)
        {
            byte[] Data;
            // The write ack carries no data.
            return ReadCommandData((byte)commands.flashContr, out Data, 0, retryTimeout);
        }

        /// <summary>
        /// send a command to read the CRC of a flash bank of the board
        /// </summary>
        public E_RESULT ProtocolFlashCRCRead_Send(FLASH_BANK flashBank)
        {
            byte[] mydata = new byte[] { 3, (byte)flashBank };
            return (SendCommand((byte)commands.flashContr, mydata));
        }

        public E_RESULT ProtocolFlashCRCRead_Result(out byte[] CRC, int retryTimeout = 1)
        {
            // This expects 4 data bytes, kept in the order received.
            return ReadCommandData((byte)commands.flashContr, out CRC, 4, retryTimeout);
        }
        #endregion
    } //class CProtocolRamMonitorNordavia
    #region clock stuff
    /// <summary>
    /// class to store the real time clock information.
    /// </summary>
    public class RCClock
    {
        /// <summary>
        /// This is added to the two-digit year only to compute the week day.
        /// </summary>
        private const int actualCentury = 2000;
        private byte year = 5;
        private byte month = 1;
        private byte day = 1;
        /// <summary>
        /// The week day is set only by the constructors, and it has no setter.
        /// </summary>
        private byte weekDay;//week day is read only
        private byte hour;
        private byte minute;
        private byte second;
        private byte state;

        public byte Year
        {
            get { return year; }
            set { year = value; }
        }
        public byte Month
        {
            get { return month; }
            set { month = value; }
        }
        public byte Day
        {
            get { return day; }
            set { day = value; }
        }
        public byte WeekDay
        {
            get { return weekDay; }
        }
        public byte Hour
        {
            get { return hour; }
            set { hour = value; }
        }
        public byte Minute
        {
            get { return minute; }
            set { minute = value; }
        }
        public byte Second
        {
            get { return second; }
            set { second = value; }
        }
        public byte State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// constructor only used to write a time to the realtime clock
        /// </summary>
        /// <param name="year">year to write - only last 2 digits of the complete year</param>
        /// <param name="month">month of the year to write</param>
        /// <param name="day"></param>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        public RCClock(byte year, byte month, byte day, byte hour, byte minute)
        {
            Year = year;
            Month = month;
            Day = day;
            // DateTime throws ArgumentOutOfRangeException for an invalid month or day, such as
            // month 0 or day 31 of a 30-day month. This constructor therefore rejects dates that
            // the array constructor accepts.
            var fullDate = new DateTime(RCClock.actualCentury + year, month, day);
            // DayOfWeek numbers Sunday as 0 through Saturday as 6.
            weekDay = (byte)fullDate.DayOfWeek;
            Hour = hour;
            Minute = minute;
            // Seconds and state are zeroed, and the write command does not send them.
            Second = 0;
            State = 0;
        }

        /// <summary>
        /// constructor used to read the time from the realtimeclock
        /// </summary>
        /// <param name="boardArray">the read array from the hardware</param>
        public RCClock(byte[] boardArray)
        {
            // The read command returns exactly 8 data bytes, and any other length throws
            // ArgumentException.
            if(boardArray.Length != 8)
            {
                throw new ArgumentException(String.Format("The given boardArray doesn't contain the necessary number of bytes : got {0} where we expected 8.",boardArray.Length));
            }

            // Byte 0 is the state and bytes 1 to 7 are year to second. Values are stored as
            // received, without range checks.
            Year = boardArray[1];
            Month = boardArray[2];
            Day = boardArray[3];
            weekDay = boardArray[4];
            Hour = boardArray[5];
            Minute = boardArray[6];
            Second = boardArray[7];
            State = boardArray[0];
        }
    }
    #endregion
} //namespace DataProtocol.Protocol
