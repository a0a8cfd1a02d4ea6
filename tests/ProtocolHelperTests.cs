/*
 * Checks the byte helpers that frame commands, compute checksums, send byte ranges and read
 * replies with retries, using simulated Toshiba and RAM monitor boards.
 */
using Boards;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using Xunit;

namespace UpdaterTests
{
    public class ProtocolHelperTests
    {
        [Fact]
        public void ChecksumMakesTheBytesSumToZero()
        {
            // The checksum is the byte that brings the sum to zero mod 256. 0x01 + 0x02 + 0xFD =
            // 0x100. An empty array gives 0. 0xFF + 0xFF + 0x01 + 0x01 = 0x200.
            Assert.Equal(0xFD, CProtocolHelper.CalculateChecksum(new byte[] { 0x01, 0x02 }));
            Assert.Equal(0x00, CProtocolHelper.CalculateChecksum(new byte[0]));
            Assert.Equal(0x01, CProtocolHelper.CalculateChecksum(new byte[] { 0xFF, 0xFF, 0x01 }));
            Assert.True(CProtocolHelper.VerifyChecksum(new byte[] { 0x01, 0x02 }, 0xFD));
        }

        [Fact]
        public void CommandIsCommandLengthDataChecksum()
        {
            // The checksum also covers the command and length bytes: 0x10 + 0x02 + 0xAA + 0xBB =
            // 0x177, and 0x177 + 0x89 = 0x200.
            Assert.Equal(new byte[] { 0x10, 0x02, 0xAA, 0xBB, 0x89 }, CProtocolHelper.BuildCommand(0x10, new byte[] { 0xAA, 0xBB }));
        }

        [Fact]
        public void SizesAreFourBytesBigEndian()
        {
            // 0x102 becomes 00 00 01 02, most significant byte first. GetDataSizeInBytes writes
            // the array length the same way.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0x02 }, CProtocolHelper.IntTo4Bytes(0x102));
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x03 }, CProtocolHelper.GetDataSizeInBytes(new byte[3]));
        }

        [Fact]
        public void WriteBytesSendsOnlyTheGivenRange()
        {
            var toshiba = new ToshibaBoard(0, 1, 9600);
            toshiba.Open();
            // With offset 1 and count 1, only data[1] is sent. After the four reply bytes a
            // further read times out, so nothing else is waiting on the line.
            CProtocolHelper.WriteBytes(toshiba, new byte[] { 0x00, 0x20, 0x00 }, 1, 1);
            Assert.Equal(new byte[] { 0x20, 0x00, 0xFF, 0x01 }, CProtocolHelper.ReadNumberOfBytes(toshiba, 4));
            Assert.Equal(E_RESULT.TIMEOUT, toshiba.Read(new byte[1]));
        }

        private readonly RamMonitorBoard board = new RamMonitorBoard(1, 2, new byte[10]);

        [Fact]
        public void ReplyThatArrivesWithinTheRetriesIsReturned()
        {
            var line = new FaultyLine(board, 1, 2, E_RESULT.TIMEOUT);
            IProtocolRamMonitorNordavia protocol = new CProtocolRamMonitorNordavia(line, new CLogger());
            protocol.ProtocolInit();
            board.Eeprom[0x10] = 0x3C;
            protocol.Read1bCommand_Send(0x10);

            // Reads three bytes with two retries, and the reply arrives on the third read, still
            // within one try plus two retries. It starts with 'I' followed by the EEPROM byte at
            // 0x10.
            byte[] reply = CProtocolHelper.ReadNumberOfBytes(line, 3, 2);

            Assert.Equal(new byte[] { (byte)'I', 0x3C }, new[] { reply[0], reply[1] });
            Assert.Equal(3, line.Reads);
        }

        [Fact]
        public void TimeoutIsRetriedThenThrown()
        {
            var line = new FaultyLine(board, 1, 3, E_RESULT.TIMEOUT);
            board.Open();
            // When no answer comes in time, one try plus two retries make three reads, then
            // DUACanNotReadResponseException is thrown.
            Assert.Throws<DUACanNotReadResponseException>(() => CProtocolHelper.ReadNumberOfBytes(line, 1, 2));
            Assert.Equal(3, line.Reads);
        }
    }
}
