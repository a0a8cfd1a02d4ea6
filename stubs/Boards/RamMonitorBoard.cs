// Stand-in for the boards' application with its RAM monitor, for tests and example runs. It is not
// the board's firmware: it answers CProtocolRamMonitorNordavia from its own RAM, EEPROM, flash
// banks and clock.
using System;
using System.Diagnostics;
using System.Linq;
using DataProtocol.Protocol;

namespace Boards
{
    /// <summary>
    /// A board running its application at 9600 baud. Frames from the host are length, command,
    /// data, checksum; replies are command, data, checksum. A frame the board cannot serve gets
    /// no reply.
    /// </summary>
    public class RamMonitorBoard : BoardBase
    {
        private const byte UCommand = 0x21;
        private const byte UData = 0x55;
        private static readonly byte[] noData = new byte[0];

        private readonly ushort softwareId;
        private readonly uint extendedId;
        private readonly byte[] swVersion;
        private readonly Stopwatch clockRunning = Stopwatch.StartNew();
        private DateTime clockSetTo = DateTime.Now;
        private bool eepromWriteActive;
        private bool initRunning;

        /// <summary>
        /// A board with the given identity; swVersion holds the 10 version bytes. RAM is zero,
        /// EEPROM and flash banks are blank (0xFF), the clock runs from now.
        /// </summary>
        public RamMonitorBoard(ushort softwareId, uint extendedId, byte[] swVersion, bool eepromWriteActive = false)
        {
            if (swVersion.Length != 10)
            {
                throw new ArgumentException("The software version has 10 bytes", "swVersion");
            }
            this.softwareId = softwareId;
            this.extendedId = extendedId;
            this.swVersion = (byte[])swVersion.Clone();
            this.eepromWriteActive = eepromWriteActive;
            Ram = new byte[0x10000];
            Eeprom = Blank(0x1000);
            FlashBanks = new byte[][] { Blank(0x1000), Blank(0x1000), Blank(0x1000) };
        }

        /// <summary>
        /// The RAM, 64 KiB.
        /// </summary>
        public byte[] Ram { get; }

        /// <summary>
        /// The EEPROM, 4 KiB.
        /// </summary>
        public byte[] Eeprom { get; }

        /// <summary>
        /// The flash banks of the K commands; index 0 is bank 1.
        /// </summary>
        public byte[][] FlashBanks { get; }

        /// <summary>
        /// The real-time clock: the time it was set to plus the time elapsed since.
        /// </summary>
        private DateTime Clock
        {
            get { return clockSetTo + clockRunning.Elapsed; }
            set
            {
                clockSetTo = value;
                clockRunning.Restart();
            }
        }

        protected override int LineBaudRate
        {
            get { return 9600; }
        }

        protected override void Receive()
        {
            if (Pending[0] < 2)
            {
                // No frame is that short: drop the byte.
                Take(1);
                return;
            }
            if (Pending.Count < Pending[0] + 1)
            {
                return;
            }
            byte[] frame = Take(Pending.Count);
            if ((byte)(0xFF - Sum(frame.Take(frame.Length - 1))) != frame[frame.Length - 1])
            {
                return;
            }
            byte[] answer = Answer(frame[1], frame.Skip(2).Take(frame.Length - 3).ToArray());
            if (answer != null)
            {
                byte[] reply = new byte[] { frame[1] }.Concat(answer).ToArray();
                Reply(reply.Concat(new byte[] { (byte)(0xFF - Sum(reply)) }).ToArray());
            }
        }

        /// <summary>
        /// The data of the reply to a command, or null when there is no reply.
        /// </summary>
        private byte[] Answer(byte command, byte[] data)
        {
            int address = data.Length >= 2 ? data[0] | data[1] << 8 : 0;
            switch ((char)command)
            {
                case 'V':
                    return new byte[] { (byte)softwareId, (byte)(softwareId >> 8) };
                case 'L':
                    return new byte[] { (byte)extendedId, (byte)(extendedId >> 8), (byte)(extendedId >> 16), (byte)(extendedId >> 24) };
                case 'z':
                    return (byte[])swVersion.Clone();
                case 'F':
                    if (data.Length < 2 || address + data.Length - 2 > Ram.Length)
                    {
                        return null;
                    }
                    Array.Copy(data, 2, Ram, address, data.Length - 2);
                    return noData;
                case 'R':
                    return data.Length == 2 ? Slice(Ram, address, 16) : null;
                case 'E':
                    if (!eepromWriteActive || data.Length != 3 || address >= Eeprom.Length)
                    {
                        return null;
                    }
                    Eeprom[address] = data[2];
                    return noData;
                case 'I':
                    return data.Length == 2 ? Slice(Eeprom, address, 1) : null;
                case 'e':
                    return data.Length == 2 ? Slice(Eeprom, address, 16) : null;
                case 'C':
                    Fill(Eeprom);
                    initRunning = true;
                    return noData;
                case 'G':
                    INIT_STATUS status = initRunning ? INIT_STATUS.BUSY : INIT_STATUS.DONE;
                    initRunning = false;
                    return new byte[] { (byte)status };
                case (char)UCommand:
                    return data.Length > 0 && data[0] == UData ? ActivateEepromWrite(new byte[] { UData }) : null;
                case 'a':
                    return data.Length == 0 || data.SequenceEqual(new byte[] { 0x02 }) ? ActivateEepromWrite(noData) : null;
                case 'K':
                    return FlashControl(data);
                case 'r':
                    return RealTimeClock(data);
                default:
                    return null;
            }
        }

        private byte[] ActivateEepromWrite(byte[] answer)
        {
            eepromWriteActive = true;
            return answer;
        }

        /// <summary>
        /// K: sub-operation 0 erase, 1 write 4 bytes, 2 read, 3 CRC-32, then the bank (1 to 3).
        /// </summary>
        private byte[] FlashControl(byte[] data)
        {
            if (data.Length < 2)
            {
                return null;
            }
            byte[] bank = data[1] >= 1 && data[1] <= FlashBanks.Length ? FlashBanks[data[1] - 1] : null;
            if (data[0] == 0 && data.Length == 2)
            {
                if (bank == null)
                {
                    return new byte[] { 0x01 };
                }
                Fill(bank);
                return new byte[] { 0x00 };
            }
            if (bank == null)
            {
                return null;
            }
            if (data[0] == 1 && data.Length == 8)
            {
                int address = data[2] | data[3] << 8;
                if (address + 4 > bank.Length)
                {
                    return null;
                }
                for (int i = 0; i < 4; i++)
                {
                    bank[address + i] &= data[4 + i];
                }
                return noData;
            }
            if (data[0] == 2 && data.Length == 5)
            {
                return Slice(bank, data[3] | data[4] << 8, data[2]);
            }
            if (data[0] == 3 && data.Length == 2)
            {
                uint crc = Crc32(bank);
                return new byte[] { (byte)crc, (byte)(crc >> 8), (byte)(crc >> 16), (byte)(crc >> 24) };
            }
            return null;
        }

        /// <summary>
        /// r: action (0 read, 1 set), year, month, day, week day, hour, minute. The reply is state,
        /// year, month, day, week day, hour, minute and second of the running clock.
        /// </summary>
        private byte[] RealTimeClock(byte[] data)
        {
            if (data.Length != 7 || data[0] > 1)
            {
                return null;
            }
            if (data[0] == 1)
            {
                bool valid = data[1] <= 99 && data[2] >= 1 && data[2] <= 12 && data[3] >= 1
                    && data[3] <= DateTime.DaysInMonth(2000 + data[1], data[2]) && data[5] < 24 && data[6] < 60;
                if (!valid)
                {
                    return null;
                }
                Clock = new DateTime(2000 + data[1], data[2], data[3], data[5], data[6], 0);
            }
            DateTime now = Clock;
            return new byte[] { 0, (byte)(now.Year % 100), (byte)now.Month, (byte)now.Day, (byte)now.DayOfWeek, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
        }

        /// <summary>
        /// count bytes of memory from address, or null when they do not all lie inside it.
        /// </summary>
        private static byte[] Slice(byte[] memory, int address, int count)
        {
            if (address + count > memory.Length)
            {
                return null;
            }
            byte[] bytes = new byte[count];
            Array.Copy(memory, address, bytes, 0, count);
            return bytes;
        }

        /// <summary>
        /// CRC-32 (IEEE, reflected, initial value and final xor 0xFFFFFFFF).
        /// </summary>
        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        private static byte[] Blank(int size)
        {
            return Enumerable.Repeat((byte)0xFF, size).ToArray();
        }

        private static void Fill(byte[] memory)
        {
            for (int i = 0; i < memory.Length; i++)
            {
                memory[i] = 0xFF;
            }
        }
    }
}
