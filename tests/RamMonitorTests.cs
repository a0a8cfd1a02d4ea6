/*
 * Drives CProtocolRamMonitorNordavia against a simulated RamMonitorBoard and checks each command
 * family. That covers info and version reads, RAM writes, EEPROM activation, writes and init,
 * flash erase, write, read and CRC, the clock, and bad replies. The board is built with known
 * info, extended info and version values, and xUnit makes a fresh instance per test, so board
 * state never carries over. Many commands are split into a _Send and a _Result call, and the
 * result reads the reply to the last command sent.
 */
using System;
using System.Linq;
using Boards;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using Xunit;

namespace UpdaterTests
{
    public class RamMonitorTests
    {
        private static readonly byte[] version = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        private readonly RamMonitorBoard board = new RamMonitorBoard(0x1234, 0x89ABCDEF, version);
        private readonly IProtocolRamMonitorNordavia protocol;

        public RamMonitorTests()
        {
            protocol = new CProtocolRamMonitorNordavia(board, new CLogger());
            // Every test starts from an initialised protocol, and the constructor fails the test
            // if ProtocolInit doesn't answer OK.
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
        }

        private static byte[] Bytes(int count, int seed)
        {
            // Gives count consecutive byte values starting at seed, wrapping past 0xFF.
            return Enumerable.Range(seed, count).Select(i => (byte)i).ToArray();
        }

        /// <summary>
        /// Standard reflected CRC-32 with polynomial 0xEDB88320, start value 0xFFFFFFFF and final
        /// inversion. The board's flash CRC is checked against it.
        /// </summary>
        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Multiplying by the low bit applies the polynomial only when the bit shifted
                    // out is 1, without a branch.
                    crc = (crc >> 1) ^ ((crc & 1) * 0xEDB88320);
                }
            }
            return ~crc;
        }

        [Fact]
        public void ReadsInfoExtendedInfoAndSoftwareVersion()
        {
            ushort info = 0;
            uint extended = 0;
            byte[] read;
            Assert.Equal(E_RESULT.OK, protocol.ReadInfo(ref info));
            Assert.Equal(E_RESULT.OK, protocol.ReadInfoExt(ref extended));
            Assert.Equal(E_RESULT.OK, protocol.ReadSWVersion(out read));
            // The values come back exactly as the board was built with them: 0x1234, 0x89ABCDEF
            // and the ten version bytes.
            Assert.Equal(0x1234, info);
            Assert.Equal(0x89ABCDEFu, extended);
            Assert.Equal(version, read);
        }

        [Fact]
        public void RamWrittenIsReadBack()
        {
            byte[] data = Bytes(16, 0x40);
            byte[] read;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolRamWrite(0xF000, data));
            // The RAM write is acknowledged separately, and a read sent to the same address
            // returns all 16 bytes.
            Assert.Equal(E_RESULT.OK, protocol.CheckRamWriteAck());
            Assert.Equal(E_RESULT.OK, protocol.ReadRAMCommand_Send(0xF000));
            Assert.Equal(E_RESULT.OK, protocol.ReadRAMCommand_Result(out read));
            Assert.Equal(data, read);
        }

        [Theory]
        [InlineData("U")]
        [InlineData("long A")]
        [InlineData("short A")]
        public void EepromWritingNeedsItsActivation(string mode)
        {
            // Before activation the write isn't acknowledged and CheckWriteEepromAck gives FALSE.
            // Any of the three activation commands enables it.
            protocol.ProtocolEEpromWrite(0x10, 0x5A);
            Assert.Equal(E_RESULT.FALSE, protocol.CheckWriteEepromAck());

            E_RESULT activation = mode == "U" ? protocol.ProtocolEEPROMWriteUCommand(1)
                : mode == "long A" ? protocol.ProtocolEEPROMWriteLongACommand() : protocol.ProtocolEEPROMWriteShortACommand();

            Assert.Equal(E_RESULT.OK, activation);
            protocol.ProtocolEEpromWrite(0x10, 0x5A);
            Assert.Equal(E_RESULT.OK, protocol.CheckWriteEepromAck());
        }

        [Fact]
        public void EepromInitCompletesThroughBusy()
        {
            // Clears one byte so the init has something to change.
            board.Eeprom[0x20] = 0x00;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteInitCommand());
            // Completion is polled: the first poll answers BUSY, the next DONE, and then every
            // EEPROM byte is 0xFF.
            Assert.Equal(INIT_STATUS.BUSY, protocol.ProtocolEEPROMInitCompletionCommand());
            Assert.Equal(INIT_STATUS.DONE, protocol.ProtocolEEPROMInitCompletionCommand());
            Assert.All(board.Eeprom, b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void EepromBytesAreReadBackBy16And1ByteReads()
        {
            byte[] data = Bytes(16, 0xA0);
            byte[] sixteen;
            byte[] one;
            // One long-A activation is enough for 16 acknowledged one-byte writes from 0x300.
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteLongACommand());
            for (uint i = 0; i < 16; i++)
            {
                protocol.ProtocolEEpromWrite(0x300 + i, data[i]);
                Assert.Equal(E_RESULT.OK, protocol.CheckWriteEepromAck());
            }

            // A 16-byte read from 0x300 returns the whole block, and a one-byte read at 0x305
            // returns data[5].
            protocol.Read16bCommand_Send(0x300);
            Assert.Equal(E_RESULT.OK, protocol.Read16bCommand_Result(out sixteen));
            protocol.Read1bCommand_Send(0x305);
            Assert.Equal(E_RESULT.OK, protocol.Read1bCommand_Result(out one));

            Assert.Equal(data, sixteen);
            Assert.Equal(new[] { data[5] }, one);
        }

        [Fact]
        public void FlashIsErasedWrittenReadAndChecked()
        {
            byte[] word = { 0x12, 0x34, 0x56, 0x78 };
            // The expected bank: 0x1000 erased bytes of 0xFF, with the word at 0x204.
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x1000).ToArray();
            word.CopyTo(image, 0x204);
            // Sets bank 2 at 0x800 to 0x00, so the CRC matches only if the erase resets the whole
            // bank to 0xFF.
            board.FlashBanks[1][0x800] = 0x00;
            byte[] read;
            byte[] crc;

            protocol.ProtocolFlashErase_Send(FLASH_BANK.BANK2);
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashErase_Result());
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashWrite_Send(0x204, word, FLASH_BANK.BANK2));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashWrite_Result());
            protocol.ProtocolFlashRead_Send(0x204, FLASH_BANK.BANK2);
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashRead_Result(out read));
            byte[] block;
            // The 8-byte read from 0x200 gives four 0xFF bytes and then 12 34 56 78.
            protocol.ProtocolFlashRead_Send(0x200, FLASH_BANK.BANK2, 8);
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashRead_Result(out block, 8));
            protocol.ProtocolFlashCRCRead_Send(FLASH_BANK.BANK2);
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashCRCRead_Result(out crc));

            Assert.Equal(word, read);
            Assert.Equal(image.Skip(0x200).Take(8), block);
            // The CRC reply's four bytes are read low byte first and compared with the CRC of the
            // expected image.
            Assert.Equal(Crc32(image), BitConverter.ToUInt32(crc, 0));
        }

        [Fact]
        public void FlashEraseOfAMissingBankFails()
        {
            // Bank value 4 matches none of the board's banks, so the erase result is FALSE.
            protocol.ProtocolFlashErase_Send((FLASH_BANK)4);
            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolFlashErase_Result());
        }

        [Fact]
        public void FlashWordOfThreeBytesIsRefused()
        {
            // Flash writes take four-byte words, so three bytes are refused at the send.
            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolFlashWrite_Send(0, new byte[3], FLASH_BANK.BANK1));
        }

        [Fact]
        public void ClockWrittenIsReadBack()
        {
            // The week day is not passed in: the clock works it out, here 4, and State reads 0.
            // Second stays below 5 because the clock keeps running from the written time.
            protocol.WriteRealTimeClock(new RCClock(24, 2, 29, 13, 45));
            RCClock clock = protocol.ReadRealTimeClock();
            Assert.Equal(new byte[] { 0, 24, 2, 29, 4, 13, 45 },
                new[] { clock.State, clock.Year, clock.Month, clock.Day, clock.WeekDay, clock.Hour, clock.Minute });
            Assert.True(clock.Second < 5);
        }

        [Fact]
        public void ClockRejectsAWrongArrayAndAnInvalidDate()
        {
            Assert.Throws<ArgumentException>(() => new RCClock(new byte[7]));
            // The byte-array constructor refuses a 7-byte array, and 23-2-29 is a day that
            // February does not have in that year, so it is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => new RCClock(23, 2, 29, 0, 0));
        }

        [Fact]
        public void ReplyWithAWrongChecksumFails()
        {
            ushort info = 0;
            // DisturbNextReply spoils the next reply's checksum, so ReadInfo returns FALSE.
            board.DisturbNextReply();
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfo(ref info));
        }

        [Fact]
        public void ReplyToAnotherCommandFails()
        {
            byte[] read;
            // The pending reply belongs to the RAM read, so asking for the 16-byte EEPROM result
            // fails instead of returning its bytes.
            protocol.ReadRAMCommand_Send(0);
            Assert.Equal(E_RESULT.FALSE, protocol.Read16bCommand_Result(out read));
        }
    }
}
