// Stand-in for the Renesas SH7046 board in boot mode (with the micro kernel, main kernel and write
// program it loads) for tests and example runs. It is not the board's firmware: it answers
// CProtocolRenesasSH7046 from its own flash and state.
using System;
using System.Linq;
using DataProtocol.Protocol;
using ErrorCode = DataProtocol.Protocol.CProtocolRenesasSH7046.E_ErrorCode;
using BootStatus = DataProtocol.Protocol.CProtocolRenesasSH7046.E_BootStatus;

namespace Boards
{
    /// <summary>
    /// An SH7046 board in boot mode: bit-rate sync, the micro kernel sent with echo, then
    /// commands; the main kernel and the write program are sent without echo.
    /// </summary>
    public class RenesasSH7046Board : BoardBase
    {
        private const byte Ack = 0x06;
        private const byte ClockMode = 0x03;
        private const byte PageSize = 128;

        private enum State
        {
            Sync,
            EchoSize,
            EchoProgram,
            Commands,
            Program,
            Writing
        }

        private readonly byte[] deviceCode;
        private State state = State.Sync;
        private int bitRate;
        private int echoRemaining;
        private int echoSizeBytes;
        private bool mainKernelRuns;
        private bool loadingWriteProgram;
        private bool rateConfirmPending;
        private byte lastError;

        /// <summary>
        /// A board with the given device code and blank flash (all 0xFF) at flashStart.
        /// </summary>
        public RenesasSH7046Board(byte[] deviceCode, uint flashStart, int flashSize)
        {
            this.deviceCode = (byte[])deviceCode.Clone();
            FlashStart = flashStart;
            Flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
        }

        /// <summary>
        /// The flash memory; index 0 is at FlashStart.
        /// </summary>
        public byte[] Flash { get; }

        /// <summary>
        /// Address of the first flash byte.
        /// </summary>
        private uint FlashStart { get; }

        /// <summary>
        /// Before the sync the board measures whatever rate comes; then it keeps that rate until a
        /// bit-rate change.
        /// </summary>
        protected override int LineBaudRate
        {
            get { return bitRate == 0 ? BaudRate : bitRate; }
        }

        protected override void Receive()
        {
            switch (state)
            {
                case State.Sync:
                    ReceiveSync(Take(1)[0]);
                    break;
                case State.EchoSize:
                case State.EchoProgram:
                    ReceiveEcho(Take(1)[0]);
                    break;
                case State.Commands:
                    ReceiveCommand();
                    break;
                case State.Program:
                    ReceiveProgram();
                    break;
                default:
                    ReceiveWrite();
                    break;
            }
        }

        private void ReceiveSync(byte value)
        {
            if (value == 0x00 && bitRate == 0)
            {
                bitRate = BaudRate;
                Reply(0x00);
            }
            else if (value == (byte)CProtocolRenesasSH7046.E_BootCommands.WRITE && bitRate != 0)
            {
                Reply((byte)CProtocolRenesasSH7046.E_BootCommands.ACK);
                state = State.EchoSize;
                echoSizeBytes = 2;
                echoRemaining = 0;
            }
        }

        /// <summary>
        /// The micro kernel transfer: two size bytes, high first, then the program, each byte
        /// echoed, and 0xAA at the end.
        /// </summary>
        private void ReceiveEcho(byte value)
        {
            Reply(value);
            if (state == State.EchoSize)
            {
                echoRemaining = echoRemaining << 8 | value;
                if (--echoSizeBytes > 0)
                {
                    return;
                }
                state = State.EchoProgram;
            }
            else
            {
                echoRemaining--;
            }
            if (echoRemaining == 0)
            {
                Reply((byte)CProtocolRenesasSH7046.E_BootCommands.ACK);
                state = State.Commands;
            }
        }

        private void ReceiveCommand()
        {
            byte command = Pending[0];
            if (command == 0x10 || command == 0x11 || command == 0x3F)
            {
                if (Pending.Count >= 2 && Pending.Count == Pending[1] + 3)
                {
                    ReceiveFrame(Take(Pending.Count));
                }
                return;
            }
            Take(1);
            bool mainOnly = command == 0x4D || command == 0x43 || command == 0x4B;
            if (command == Ack && rateConfirmPending)
            {
                rateConfirmPending = false;
                Reply(Ack);
            }
            else if (command == 0x40)
            {
                Reply(Ack);
                loadingWriteProgram = false;
                state = State.Program;
            }
            else if (command == 0x4F)
            {
                BootStatus status = mainKernelRuns ? BootStatus.MODE_MAIN_WAIT : BootStatus.MODE_MICRO_WAIT;
                ReplyData(0x5F, (byte)status, lastError);
            }
            else if (!mainKernelRuns || !mainOnly)
            {
                Reply((byte)CProtocolRenesasSH7046.E_MainCommands.ERROR_COMMAND);
            }
            else if (command == 0x4D)
            {
                if (Array.TrueForAll(Flash, b => b == 0xFF))
                {
                    Reply(Ack);
                }
                else
                {
                    ReplyError(command, ErrorCode.ERASURE_INCOMPLETE);
                }
            }
            else if (command == 0x43)
            {
                Reply(Ack);
                loadingWriteProgram = true;
                state = State.Program;
            }
            else
            {
                uint sum = 0;
                foreach (byte b in Flash)
                {
                    sum += b;
                }
                ReplyData(0x5B, CProtocolHelper.IntTo4Bytes(sum));
            }
        }

        /// <summary>
        /// A framed command: command, length, data, checksum.
        /// </summary>
        private void ReceiveFrame(byte[] frame)
        {
            byte command = frame[0];
            byte[] data = frame.Skip(2).Take(frame[1]).ToArray();
            if (Sum(frame) != 0)
            {
                ReplyError(command, ErrorCode.SUM);
            }
            else if (command == 0x10 && !data.SequenceEqual(deviceCode))
            {
                ReplyError(command, ErrorCode.DEVICE_CODE_MISMATCH);
            }
            else if (command == 0x11 && !(data.Length == 1 && data[0] == ClockMode))
            {
                ReplyError(command, ErrorCode.CLOCK_M_MISMATCH);
            }
            else if (command == 0x3F && (data.Length != 7 || (data[0] | data[1]) == 0))
            {
                ReplyError(command, ErrorCode.BIT_RATE_SELECTION);
            }
            else
            {
                Reply(Ack);
                if (command == 0x3F)
                {
                    bitRate = (data[0] << 8 | data[1]) * 100;
                    rateConfirmPending = true;
                }
            }
        }

        /// <summary>
        /// The main kernel or the write program: a 4-byte size, the program and a checksum byte,
        /// all summing to 0.
        /// </summary>
        private void ReceiveProgram()
        {
            if (Pending.Count < 4)
            {
                return;
            }
            long size = (long)Pending[0] << 24 | (long)Pending[1] << 16 | (long)Pending[2] << 8 | Pending[3];
            if (Pending.Count < 4 + size + 1)
            {
                return;
            }
            bool intact = Sum(Take(Pending.Count)) == 0;
            Reply(intact ? Ack : (byte)CProtocolRenesasSH7046.E_BootCommands.ERROR);
            state = State.Commands;
            if (intact && loadingWriteProgram)
            {
                state = State.Writing;
            }
            else if (intact)
            {
                mainKernelRuns = true;
            }
        }

        /// <summary>
        /// A write frame: 0x50, 4-byte address, 128 data bytes and a checksum; address 0xFFFFFFFF
        /// with the checksum only ends the writing.
        /// </summary>
        private void ReceiveWrite()
        {
            byte command = Pending[0];
            if (command != 0x50)
            {
                Take(1);
                Reply((byte)CProtocolRenesasSH7046.E_MainCommands.ERROR_COMMAND);
                return;
            }
            if (Pending.Count < 5)
            {
                return;
            }
            uint address = (uint)(Pending[1] << 24 | Pending[2] << 16 | Pending[3] << 8 | Pending[4]);
            bool end = address == 0xFFFFFFFF;
            if (Pending.Count < (end ? 6 : 6 + PageSize))
            {
                return;
            }
            byte[] frame = Take(Pending.Count);
            if (Sum(frame) != 0)
            {
                ReplyError(command, ErrorCode.SUM);
                return;
            }
            if (end)
            {
                Reply(Ack);
                state = State.Commands;
                return;
            }
            if (address % PageSize != 0 || address < FlashStart || (long)address + PageSize > (long)FlashStart + Flash.Length)
            {
                ReplyError(command, ErrorCode.ADDRESS);
                return;
            }
            for (int i = 0; i < PageSize; i++)
            {
                Flash[address - FlashStart + i] &= frame[5 + i];
            }
            Reply(Ack);
        }

        private void ReplyError(byte command, ErrorCode error)
        {
            lastError = (byte)error;
            Reply((byte)(command + 0x80), lastError);
        }

        /// <summary>
        /// A data reply: head, length, data and a checksum that makes the reply sum to 0.
        /// </summary>
        private void ReplyData(byte head, params byte[] data)
        {
            byte[] reply = new byte[] { head, (byte)data.Length }.Concat(data).ToArray();
            Reply(reply.Concat(new byte[] { CProtocolHelper.CalculateChecksum(reply) }).ToArray());
        }
    }
}
