/*
 * Runs CProtocolRenesasSH7046 against a simulated RenesasSH7046Board and checks the board's flash
 * and the protocol's replies and exceptions. BootMainKernel gives the order the protocol needs
 * before flash work: open and sync, micro kernel, device, clock mode, baud rate, main kernel, boot
 * status. After that comes blank check, programming mode, write program, page writes, finish,
 * checksum and clean-up. xUnit builds a new instance for each test, so each test gets its own
 * board and protocol. FaultyLine and DisturbNextReply put faults into single reads or replies.
 */
using System.Collections.Generic;
using System.Linq;
using Boards;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using Xunit;

namespace UpdaterTests
{
    public class RenesasSH7046Tests
    {
        private const uint FlashStart = 0x0;
        /// <summary>
        /// The same code builds the board and is passed to SelectDevice, so the board accepts it;
        /// any other code gets the mismatch error response.
        /// </summary>
        private static readonly byte[] deviceCode = { 0x74, 0x70, 0x46, 0x00 };
        /// <summary>
        /// 0x800 bytes of flash from address 0. Unwritten bytes stay 0xFF, as the expected image in
        /// the whole-sequence test assumes.
        /// </summary>
        private readonly RenesasSH7046Board board = new RenesasSH7046Board(deviceCode, FlashStart, 0x800);
        private readonly IProtocolRenesasSH7046 protocol;

        public RenesasSH7046Tests()
        {
            protocol = new CProtocolRenesasSH7046(board, new CLogger());
        }

        private static Page MakePage(uint start, byte seed)
        {
            // The byte cast wraps the values: with seed 0x99, index 0x67 gives 0x100, stored as
            // 0x00.
            byte[] data = Enumerable.Range(0, 128).Select(i => (byte)(seed + i)).ToArray();
            // The end address is inclusive, so 128 bytes run from start to start + 127.
            return new Page(start, start + 127, 0) { Data = new List<byte>(data) };
        }

        private void BootMainKernel()
        {
            protocol.OpenCommunicationAndSyncBaudrate(9600);
            protocol.LoadMicroKernel();
            protocol.SelectDevice(deviceCode);
            protocol.SelectClockMode(CProtocolRenesasSH7046.E_ClockMode.Mode3);
            // The baud-rate change must report success before the main kernel is loaded at the new
            // rate.
            Assert.True(protocol.ChangeBaudRate(115200));
            protocol.LoadMainKernel();
            protocol.EnsureBootStatusVerified();
        }

        [Fact]
        public void WholeSequenceEndsWithTheSumOfTheWrittenFlash()
        {
            Page first = MakePage(0x000, 0x10);
            Page second = MakePage(0x580, 0x99);
            // Expected flash is all 0xFF except the two written 128-byte pages at 0x000 and 0x580.
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x800).ToArray();
            first.Data.CopyTo(image, 0x000);
            second.Data.CopyTo(image, 0x580);

            BootMainKernel();
            protocol.EnsureDeviceBlank();
            protocol.EnterProgrammingMode();
            protocol.LoadWriteProgram();
            protocol.WriteData(first);
            protocol.WriteData(second);
            protocol.FinishWrite();
            byte[] checksum = protocol.GetDeviceCheckSum();
            protocol.CleanUp();

            Assert.Equal(image, board.Flash);
            // The device checksum must equal the plain sum of all 0x800 image bytes, erased bytes
            // included, as a uint turned into 4 bytes by IntTo4Bytes.
            Assert.Equal(CProtocolHelper.IntTo4Bytes((uint)image.Sum(b => b)), checksum);
            // CleanUp has to leave the line closed.
            Assert.False(board.IsOpen());
        }

        [Fact]
        public void MicroKernelWhoseEchoIsLostFails()
        {
            // Only the fifth read fails, and because the failure is FALSE and not TIMEOUT, its
            // reply is consumed and lost. The test expects that read to be the micro kernel's
            // echo.
            IProtocolRenesasSH7046 lossy = new CProtocolRenesasSH7046(new FaultyLine(board, 5, 5, E_RESULT.FALSE), new CLogger());
            lossy.OpenCommunicationAndSyncBaudrate(9600);
            var ex = Assert.Throws<DUAGetResponseException>(() => lossy.LoadMicroKernel());
            Assert.Equal("Failed to echo", ex.Message);
        }

        [Fact]
        public void WrongDeviceCodeIsAnErrorResponse()
        {
            protocol.OpenCommunicationAndSyncBaudrate(9600);
            protocol.LoadMicroKernel();
            var ex = Assert.Throws<DUAGetResponseException>(() => protocol.SelectDevice(new byte[] { 0x01, 0x02, 0x03, 0x04 }));
            Assert.Equal("Error response Device code mismatch error", ex.Message);
        }

        [Fact]
        public void DeviceThatIsNotBlankIsReported()
        {
            // One non-0xFF byte is enough to fail the blank check done after booting.
            board.Flash[0x123] = 0x00;
            BootMainKernel();
            var ex = Assert.Throws<DUAException>(() => protocol.EnsureDeviceBlank());
            Assert.Equal("Device is not erased", ex.Message);
        }

        [Fact]
        public void WriteAtAnUnalignedAddressIsAnAddressError()
        {
            BootMainKernel();
            protocol.EnterProgrammingMode();
            protocol.LoadWriteProgram();
            // 0x40 is not a multiple of the 128-byte page size, so the board answers with an
            // address error.
            var ex = Assert.Throws<DUAGetResponseException>(() => protocol.WriteData(MakePage(0x40, 0)));
            Assert.Equal("Error response Address error", ex.Message);
        }

        [Fact]
        public void DataReplyWithABadChecksumIsRefused()
        {
            BootMainKernel();
            // Only the next reply is disturbed, which is the checksum reply, so its data fails the
            // check.
            board.DisturbNextReply();
            var ex = Assert.Throws<DUAGetResponseException>(() => protocol.GetDeviceCheckSum());
            Assert.Equal("Failed to get the checksum from the device", ex.Message);
        }

        [Fact]
        public void BitRateWithoutParametersGetsNoResponse()
        {
            protocol.OpenCommunicationAndSyncBaudrate(9600);
            protocol.LoadMicroKernel();
            // The rate change comes before SelectDevice and SelectClockMode, and the board sends
            // no response command.
            var ex = Assert.Throws<DUAGetResponseException>(() => protocol.ChangeBaudRate(9600));
            Assert.Equal("Failed to read response command", ex.Message);
        }
    }
}
