/*
 * Runs the updater classes end to end over simulated boards: CUpdaterToshiba and
 * CUpdaterRenesasSH7046 on flash boards, and the configurator, EEPROM and flash updaters through
 * CProtocolRamMonitorNordavia on a RamMonitorBoard. Software comes as S-record files made by
 * TestFiles and parsed by CSRecordImage. EEPROM and flash data are address-to-value dictionaries.
 * A LogCapture gathers the shared logger's output so tests can assert on messages. Each test
 * builds its own board and log, so nothing is carried between tests.
 */
using System.Collections.Generic;
using System.Linq;
using Boards;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Updater;
using Xunit;

namespace UpdaterTests
{
    public class UpdaterModuleTests
    {
        /// <summary>
        /// Used both to build the SH7046 boards and in the Update calls, so the device selection
        /// succeeds.
        /// </summary>
        private static readonly byte[] DeviceCode = { 0x70, 0x46, 0x00, 0x01 };
        private readonly LogCapture log = new LogCapture();

        private static CSRecordImage Image(uint start, byte[] data)
        {
            // Writes a temporary S3 file and parses it back, so the image goes through the real
            // parser.
            return CSRecordImage.Read(TestFiles.SRecord(start, data));
        }

        /// <summary>
        /// A blank memory of the size with the data at the offset.
        /// </summary>
        private static byte[] Memory(int size, int offset, byte[] data)
        {
            // Expected memory is erased 0xFF everywhere except the copied data.
            byte[] memory = Enumerable.Repeat((byte)0xFF, size).ToArray();
            data.CopyTo(memory, offset);
            return memory;
        }

        private static SortedDictionary<uint, uint> Bytes(uint start, byte[] data)
        {
            // Each byte becomes one entry keyed start + index, with the byte widened to uint. The
            // SortedDictionary keeps the addresses in ascending order.
            return new SortedDictionary<uint, uint>(data.Select((b, i) => new { b, i }).ToDictionary(x => start + (uint)x.i, x => (uint)x.b));
        }

        private CUpdaterEeprom Eeprom(RamMonitorBoard board)
        {
            return new CUpdaterEeprom(new CProtocolRamMonitorNordavia(board, log.Logger), log.Logger);
        }

        private CUpdaterFlash Flash(RamMonitorBoard board)
        {
            // BANK2 is the bank the tests read back as FlashBanks[1].
            return new CUpdaterFlash(new CProtocolRamMonitorNordavia(board, log.Logger), log.Logger, FLASH_BANK.BANK2);
        }

        [Fact]
        public void ToshibaSoftwareIsWrittenAndChecked()
        {
            var board = new ToshibaBoard(0x10000, 0x800);
            // This programmed byte lies outside the image, yet the expected memory has 0xFF there,
            // so the update must erase the whole flash range first.
            board.Flash[0x7FF] = 0x00;
            byte[] data = TestFiles.Pattern(0x120, 1);
            var updater = new CUpdaterToshiba(new CProtocolToshiba(board, log.Logger), log.Logger);
            // The image starts at 0x10100, which is board offset 0x100 inside the 0x10000..0x107FF
            // range.
            Assert.True(updater.Update(Image(0x10100, data), 0x10000, 0x107FF, 0x100));
            Assert.Equal(Memory(0x800, 0x100, data), board.Flash);
        }

        [Fact]
        public void SH7046SoftwareIsWrittenAndChecked()
        {
            var board = new RenesasSH7046Board(DeviceCode, 0, 0x400);
            byte[] data = TestFiles.Pattern(0x90, 2);
            var updater = new CUpdaterRenesasSH7046(new CProtocolRenesasSH7046(board, log.Logger), log.Logger);
            Assert.True(updater.Update(Image(0x80, data), 0, 0x3FF, 128, DeviceCode));
            Assert.Equal(Memory(0x400, 0x80, data), board.Flash);
        }

        [Fact]
        public void ADeviceChecksumThatDiffersFailsTheSoftwareStep()
        {
            // The board's flash is larger than the area the update covers, so its sum differs.
            var board = new RenesasSH7046Board(DeviceCode, 0, 0x800);
            var updater = new CUpdaterRenesasSH7046(new CProtocolRenesasSH7046(board, log.Logger), log.Logger);
            // The written image matches, but the device checksum covers all 0x800 bytes while the
            // update's own sum covers only up to 0x3FF.
            Assert.False(updater.Update(Image(0, TestFiles.Pattern(0x80, 3)), 0, 0x3FF, 128, DeviceCode));
            // The checksum mismatch must be logged and followed by the step failure, in that
            // order.
            Assert.Contains("The checksums differ\nStep failed", log.Text);
        }

        [Fact]
        public void ConfiguratorSoftwareIsWrittenIntoRamAndReadBack()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            byte[] data = TestFiles.Pattern(0x25, 4);
            var updater = new CUpdaterConfigurator(new CProtocolRamMonitorNordavia(board, log.Logger), log.Logger);
            Assert.True(updater.Update(Image(0x2004, data)));
            // The configurator writes the bytes into Ram at their S-record address, 0x2004.
            Assert.Equal(data, board.Ram.Skip(0x2004).Take(data.Length));
        }

        [Theory]
        [InlineData(E_EEPROM_ACTIVATION.U_COMMAND, false)]
        [InlineData(E_EEPROM_ACTIVATION.LONG_A, false)]
        [InlineData(E_EEPROM_ACTIVATION.SHORT_A, false)]
        [InlineData(E_EEPROM_ACTIVATION.NONE, true)]
        public void EepromIsWrittenAfterItsActivationAndReadBack(E_EEPROM_ACTIVATION activation, bool writeActive)
        {
            // Writing is only active on its own when no activation is given. The other cases
            // depend on the updater activating it first.
            var board = new RamMonitorBoard(1, 0, new byte[10], writeActive);
            SortedDictionary<uint, uint> data = Bytes(0x10, TestFiles.Pattern(20, 5));
            // 0x200 lies apart from the run 0x10..0x23, so the data forms two separate blocks.
            data.Add(0x200, 0x42);
            bool asked = false;
            // The lambda returns true, its assigned value. The callback is only expected to run
            // for NONE.
            Assert.True(Eeprom(board).Write(data, activation, false, () => asked = true));
            Assert.Equal(activation == E_EEPROM_ACTIVATION.NONE, asked);
            Assert.All(data, d => Assert.Equal(d.Value, board.Eeprom[d.Key]));
        }

        [Fact]
        public void EepromWithoutPowerOffOnIsNotWritten()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10], true);
            // Returning false from the callback fails the write, and the EEPROM keeps its erased
            // 0xFF.
            Assert.False(Eeprom(board).Write(Bytes(0, new byte[] { 1 }), E_EEPROM_ACTIVATION.NONE, false, () => false));
            Assert.Equal(0xFF, board.Eeprom[0]);
        }

        [Fact]
        public void EepromIsInitializedBeforeItIsWritten()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            board.Eeprom[0x300] = 0x00;
            // With initialisation set, byte 0x300 is reset to 0xFF even though it is not in the
            // data.
            Assert.True(Eeprom(board).Write(Bytes(0, new byte[] { 1, 2 }), E_EEPROM_ACTIVATION.SHORT_A, true, null));
            Assert.Equal(new byte[] { 1, 2 }, board.Eeprom.Take(2));
            Assert.Equal(0xFF, board.Eeprom[0x300]);
        }

        [Fact]
        public void FlashBankIsErasedWrittenAndReadBack()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            board.FlashBanks[1][0x40] = 0x00;
            // Keys are byte addresses of 32-bit words.
            var data = new SortedDictionary<uint, uint> { { 0x0, 0x12345678 }, { 0x4, 0x9ABCDEF0 }, { 0x100, 0x01 } };
            Assert.True(Flash(board).Write(data));
            // Words land little-endian: 0x12345678 is stored as 78 56 34 12.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0xF0, 0xDE, 0xBC, 0x9A }, board.FlashBanks[1].Take(8));
            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, board.FlashBanks[1].Skip(0x100).Take(4));
            // 0x40 is not in the data but returns to 0xFF, so the bank is erased before writing.
            Assert.Equal(0xFF, board.FlashBanks[1][0x40]);
        }

        [Fact]
        public void VerifyFailsAndLogsTheAddressWhereTheBoardDiffers()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            byte[] contents = TestFiles.Pattern(0x20, 6);
            contents.CopyTo(board.Eeprom, 0x10);
            SortedDictionary<uint, uint> data = Bytes(0x10, contents);
            // Flipping the low bit at 0x13 makes the board differ from the data at that one
            // address.
            board.Eeprom[0x13] ^= 0x01;
            CUpdaterEeprom updater = Eeprom(board);
            // The log prints the address as four hex digits and the board's value as 0x00 plus two
            // digits.
            Assert.False(updater.Verify(data, updater.MapOf(data)));
            Assert.Contains("Address 0x0013 differs, the board holds 0x00" + (contents[3] ^ 1).ToString("X2"), log.Text);
            // A map of 0x14..0x2F leaves out 0x13, so Verify compares only mapped addresses and
            // passes.
            Assert.True(updater.Verify(data, new MemoryMap(new[] { new uint[] { 0x14, 0x2F } })));
        }

        [Fact]
        public void EepromDownloadWritesAFileThatWritesBack()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            TestFiles.Pattern(0x120, 7).CopyTo(board.Eeprom, 0);
            string file = TestFiles.TempFile(".xlsx");
            // Ranges are inclusive: 0x10..0x2F is 32 addresses and 0x100..0x102 is 3.
            uint[][] map = { new uint[] { 0x10, 0x2F }, new uint[] { 0x100, 0x102 } };
            Assert.True(Eeprom(board).Download(file, new MemoryMap(map)));
            // Read back with 1, the keys are one per byte address. The flash test reads with 4 and
            // gets keys every 4 bytes.
            SortedDictionary<uint, uint> read = CXlsxDataFile.ReadData(file, 1);
            // The expected keys expand each inclusive range into every address it holds, in map
            // order.
            Assert.Equal(map.SelectMany(r => Enumerable.Range((int)r[0], (int)(r[1] - r[0] + 1))).Select(a => (uint)a), read.Keys);
            Assert.All(read, d => Assert.Equal(board.Eeprom[d.Key], d.Value));

            var other = new RamMonitorBoard(1, 0, new byte[10]);
            Assert.True(Eeprom(other).Write(read, E_EEPROM_ACTIVATION.SHORT_A, false, null));
            // Only 0x10..0x2F is compared, the first downloaded range.
            Assert.Equal(board.Eeprom.Skip(0x10).Take(0x20), other.Eeprom.Skip(0x10).Take(0x20));
        }

        [Fact]
        public void FlashDownloadWritesAFileThatWritesBack()
        {
            var board = new RamMonitorBoard(1, 0, new byte[10]);
            TestFiles.Pattern(0x40, 8).CopyTo(board.FlashBanks[1], 0);
            string file = TestFiles.TempFile(".xlsx");
            Assert.True(Flash(board).Download(file, new MemoryMap(new[] { new uint[] { 0x0, 0x1F } })));
            SortedDictionary<uint, uint> read = CXlsxDataFile.ReadData(file, 4);
            // The range 0x0..0x1F comes back as eight 32-bit words, keyed every 4 bytes.
            Assert.Equal(new uint[] { 0x0, 0x4, 0x8, 0xC, 0x10, 0x14, 0x18, 0x1C }, read.Keys);

            var other = new RamMonitorBoard(1, 0, new byte[10]);
            Assert.True(Flash(other).Write(read));
            Assert.Equal(board.FlashBanks[1].Take(0x20), other.FlashBanks[1].Take(0x20));
        }
    }
}
