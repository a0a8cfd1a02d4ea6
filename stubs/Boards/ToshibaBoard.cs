// Stand-in for the Toshiba board (its boot ROM and the RAM program the ROM loads) for tests and
// example runs. It is not the board's firmware: it answers CProtocolToshiba from its own flash.
using System;
using DataProtocol.Protocol;

namespace Boards
{
    /// <summary>
    /// A Toshiba board in serial boot mode. Operation commands are echoed; data blocks end in a
    /// checksum byte and are acknowledged with the command byte.
    /// </summary>
    public class ToshibaBoard : BoardBase
    {
        private const byte TransferRam = 0x10;
        private const byte Checksum = 0x20;
        private const byte Erase = 0x40;
        private const byte EraseEnable = 0x54;
        private const byte WriteFlash = 0x50;
        private const byte CheckBlank = 0x70;

        private readonly int lineBaudRate;
        private bool ramProgramRuns;
        private byte command;
        private int step;
        private int blockLength;
        private uint rangeStart;

        /// <summary>
        /// A board with blank flash (all 0xFF) at flashStart, listening at lineBaudRate.
        /// </summary>
        public ToshibaBoard(uint flashStart, int flashSize, int lineBaudRate = 76800)
        {
            FlashStart = flashStart;
            Flash = new byte[flashSize];
            Fill(0, flashSize);
            this.lineBaudRate = lineBaudRate;
        }

        /// <summary>
        /// The flash memory; index 0 is at FlashStart.
        /// </summary>
        public byte[] Flash { get; }

        /// <summary>
        /// Address of the first flash byte.
        /// </summary>
        private uint FlashStart { get; }

        protected override int LineBaudRate
        {
            get { return lineBaudRate; }
        }

        /// <summary>
        /// A garbled command byte is answered with the communication error.
        /// </summary>
        protected override void ReceiveGarbled(byte value)
        {
            if (command == 0)
            {
                Reply((byte)((value & 0xF0) | 0x08));
            }
        }

        protected override void Receive()
        {
            if (command == 0)
            {
                ReceiveCommand(Take(1)[0]);
            }
            else if (command == Erase && !ramProgramRuns)
            {
                byte value = Take(1)[0];
                command = 0;
                if (value != EraseEnable)
                {
                    Reply((byte)((value & 0xF0) | 0x01));
                    return;
                }
                Reply(value);
                Fill(0, Flash.Length);
                Reply((byte)CProtocolToshiba.E_ROM_ANSWERS.ERASE_CONFIRM, (byte)CProtocolToshiba.E_ROM_ANSWERS.ERASE_RECONFIRM);
            }
            else if (Pending.Count == blockLength + 1)
            {
                byte[] block = Take(blockLength + 1);
                if (Sum(block) != 0)
                {
                    Refuse();
                    return;
                }
                Array.Resize(ref block, blockLength);
                ReceiveBlock(block);
            }
        }

        private void ReceiveCommand(byte value)
        {
            bool known = ramProgramRuns
                ? value == CheckBlank || value == Erase || value == Checksum || value == WriteFlash
                : value == TransferRam || value == Checksum || value == Erase;
            if (!known)
            {
                Reply((byte)((value & 0xF0) | 0x01));
                return;
            }
            Reply(value);
            if (value == Checksum && !ramProgramRuns)
            {
                ReplyChecksum();
                return;
            }
            command = value;
            step = 0;
            blockLength = command == TransferRam ? 12 : command == Erase || command == WriteFlash ? 6 : 7;
        }

        /// <summary>
        /// Handles a data block whose checksum is right (the checksum byte already removed).
        /// </summary>
        private void ReceiveBlock(byte[] block)
        {
            if (command == TransferRam)
            {
                // The baud block, then storage address and code size, then the code.
                Reply(command);
                step++;
                blockLength = step == 1 ? 6 : block[4] << 8 | block[5];
                if (step == 3)
                {
                    ramProgramRuns = true;
                    command = 0;
                }
            }
            else if (command == WriteFlash && step == 1)
            {
                for (int i = 0; i < block.Length; i++)
                {
                    Flash[rangeStart + i] &= block[i];
                }
                Reply(command);
                Reply(command);
                command = 0;
            }
            else if (command == WriteFlash || command == Erase)
            {
                uint address = (uint)(block[0] << 24 | block[1] << 16 | block[2] << 8 | block[3]);
                int length = block[4] << 8 | block[5];
                if (address < FlashStart || (long)address + length > (long)FlashStart + Flash.Length)
                {
                    Refuse();
                    return;
                }
                Reply(command);
                rangeStart = address - FlashStart;
                if (command == Erase)
                {
                    Fill((int)rangeStart, length);
                    Reply(command);
                    command = 0;
                    return;
                }
                step = 1;
                blockLength = length;
            }
            else
            {
                Reply(command);
                if (command == CheckBlank)
                {
                    Reply(Array.TrueForAll(Flash, b => b == 0xFF) ? CheckBlank : (byte)(CheckBlank | 0x01));
                }
                else
                {
                    ReplyChecksum();
                }
                command = 0;
            }
        }

        /// <summary>
        /// Refuses the block of the running operation with its command error and waits for a
        /// command again.
        /// </summary>
        private void Refuse()
        {
            Reply((byte)((command & 0xF0) | 0x01));
            command = 0;
        }

        /// <summary>
        /// The 16-bit sum of all flash bytes, high byte first, and the checksum of those two.
        /// </summary>
        private void ReplyChecksum()
        {
            int sum = 0;
            foreach (byte b in Flash)
            {
                sum += b;
            }
            byte[] answer = new byte[] { (byte)(sum >> 8), (byte)sum };
            Reply(answer[0], answer[1], CProtocolHelper.CalculateChecksum(answer));
        }

        private void Fill(int start, int length)
        {
            for (int i = start; i < start + length; i++)
            {
                Flash[i] = 0xFF;
            }
        }
    }
}
