/*
 * Drives CProtocolToshiba against a simulated ToshibaBoard. Each test opens the line first, and
 * most then transfer the RAM program, which commands such as CheckBlank, WritePage and
 * EraseRamMemory need. ChipErase and GetRomChecksum work straight after opening. Flash addresses
 * given to the protocol are absolute, from FlashStart, while board.Flash is indexed from 0. The
 * tests check flash contents, checksums and the exception type raised for each refused command or
 * fault.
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
    public class ToshibaTests
    {
        /// <summary>
        /// Flash begins at 0x10000, so protocol address FlashStart + n is board.Flash[n]. The flash
        /// has 0x400 bytes.
        /// </summary>
        private const uint FlashStart = 0x10000;
        private readonly ToshibaBoard board = new ToshibaBoard(FlashStart, 0x400);
        private readonly IProtocolToshiba protocol;

        public ToshibaTests()
        {
            protocol = new CProtocolToshiba(board, new CLogger());
        }

        private static Page MakePage(uint start, params byte[] data)
        {
            // The end address is inclusive: four bytes at FlashStart span FlashStart..FlashStart +
            // 3.
            return new Page(start, start + (uint)data.Length - 1, 0) { Data = new List<byte>(data) };
        }

        private static ushort Sum16(byte[] bytes)
        {
            // The ushort cast keeps the low 16 bits: 0x400 bytes of 0xFF sum to 0x3FC00, which
            // gives 0xFC00.
            return (ushort)bytes.Sum(b => b);
        }

        private void OpenWithRamProgram()
        {
            // The RAM program can only be transferred after the line is opened at its rate.
            protocol.OpenCommunicationAndSetBaudrate();
            protocol.TransferRamProgram();
        }

        [Fact]
        public void OpenAndCloseTheLine()
        {
            protocol.OpenCommunicationAndSetBaudrate();
            Assert.True(board.IsOpen());
            protocol.CloseCommunication();
            Assert.False(board.IsOpen());
        }

        [Fact]
        public void ChipEraseBlanksTheFlash()
        {
            board.Flash[7] = 0x00;
            protocol.OpenCommunicationAndSetBaudrate();
            // ChipErase works on the boot ROM alone. The RAM program is loaded afterwards only
            // because CheckBlank needs it.
            protocol.ChipErase();
            protocol.TransferRamProgram();
            Assert.True(protocol.CheckBlank());
        }

        [Fact]
        public void CheckBlankSeesProgrammedFlash()
        {
            board.Flash[0x3FF] = 0x7E;
            OpenWithRamProgram();
            Assert.False(protocol.CheckBlank());
        }

        [Fact]
        public void WrittenPagesAreInFlashAndInTheRamChecksum()
        {
            Page first = MakePage(FlashStart, 0x01, 0x02, 0x03, 0x04);
            Page second = MakePage(FlashStart + 0x200, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x400).ToArray();
            first.Data.CopyTo(image, 0);
            second.Data.CopyTo(image, 0x200);
            OpenWithRamProgram();
            Assert.True(protocol.CheckBlank());

            protocol.WritePage(first);
            protocol.WritePage(second);

            Assert.Equal(image, board.Flash);
            // The RAM checksum covers the whole 0x400-byte flash, the 0xFF bytes included, and not
            // just the written pages.
            Assert.Equal(Sum16(image), protocol.GetRamChecksum());
        }

        [Fact]
        public void EraseRamMemoryErasesTheRange()
        {
            OpenWithRamProgram();
            protocol.WritePage(MakePage(FlashStart + 0x10, 0, 0, 0, 0));
            // The address is 4 bytes, big-endian: 0x00010012 is FlashStart + 0x12. The length is 2
            // bytes: 0x0001 is one byte. So only offset 0x12 of the four written zeros becomes
            // 0xFF.
            protocol.EraseRamMemory(new byte[] { 0x00, 0x01, 0x00, 0x12 }, new byte[] { 0x00, 0x01 });
            Assert.Equal(new byte[] { 0, 0, 0xFF, 0 }, board.Flash.Skip(0x10).Take(4));
        }

        [Fact]
        public void RomChecksumIsTheSumOfTheFlash()
        {
            board.Flash[1] = 0x12;
            board.Flash[2] = 0x00;
            protocol.OpenCommunicationAndSetBaudrate();
            // 0x3FE bytes of 0xFF plus 0x12 is 0x3FA14, which truncates to 0xFA14. unchecked lets
            // the constant cast compile.
            Assert.Equal(unchecked((ushort)(0x3FE * 0xFF + 0x12)), protocol.GetRomChecksum());
        }

        [Fact]
        public void CommandUnknownToTheBootRomIsACommandError()
        {
            protocol.OpenCommunicationAndSetBaudrate();
            // Without the RAM program the boot ROM does not know CheckBlank, so it raises a
            // command error.
            Assert.Throws<DUACommandException>(() => protocol.CheckBlank());
        }

        [Fact]
        public void BoardAtAnotherLineRateAnswersACommunicationError()
        {
            // This board runs its line at 9600, so it cannot talk at the rate the protocol opens
            // with and answers a communication error.
            IProtocolToshiba slow = new CProtocolToshiba(new ToshibaBoard(FlashStart, 0x400, 9600), new CLogger());
            Assert.Throws<DUACmdCommunicationException>(() => slow.OpenCommunicationAndSetBaudrate());
        }

        [Fact]
        public void DataBlockWhoseAckIsLostFails()
        {
            // Only the third read fails with FALSE and loses its reply. That read falls inside the
            // RAM program transfer, where a block's acknowledgement goes missing.
            IProtocolToshiba lossy = new CProtocolToshiba(new FaultyLine(board, 3, 3, E_RESULT.FALSE), new CLogger());
            lossy.OpenCommunicationAndSetBaudrate();
            Assert.Throws<DUAGetResponseException>(() => lossy.TransferRamProgram());
        }

        [Fact]
        public void PageOutsideTheFlashIsRefused()
        {
            OpenWithRamProgram();
            // Three bytes at offset 0x3FE would reach offset 0x400, one past the end of flash. The
            // page is refused, and the blank check that follows shows nothing was written.
            Assert.Throws<DUAChecksumException>(() => protocol.WritePage(MakePage(FlashStart + 0x3FE, 1, 2, 3)));
            Assert.True(protocol.CheckBlank());
        }

        /// <summary>
        /// The sizes that work are a 4-byte address and a 2-byte length. Each case has one of the
        /// two sizes wrong.
        /// </summary>
        [Theory]
        [InlineData(3, 2)]
        [InlineData(4, 3)]
        public void EraseRamMemoryRejectsWrongSizes(int addressLength, int lengthLength)
        {
            OpenWithRamProgram();
            Assert.Throws<DUAInvalidInputException>(() => protocol.EraseRamMemory(new byte[addressLength], new byte[lengthLength]));
        }
    }
}
