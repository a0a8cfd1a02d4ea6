using DataProtocol.Protocol;
using Xunit;

namespace UpdaterTests
{
    public class ProtocolHelperTests
    {
        [Fact]
        public void ChecksumMakesTheBytesSumToZero()
        {
            Assert.Equal(0xFD, CProtocolHelper.CalculateChecksum(new byte[] { 0x01, 0x02 }));
            Assert.Equal(0x00, CProtocolHelper.CalculateChecksum(new byte[0]));
            Assert.Equal(0x01, CProtocolHelper.CalculateChecksum(new byte[] { 0xFF, 0xFF, 0x01 }));
            Assert.True(CProtocolHelper.VerifyChecksum(new byte[] { 0x01, 0x02 }, 0xFD));
        }

        [Fact]
        public void CommandIsCommandLengthDataChecksum()
        {
            Assert.Equal(new byte[] { 0x10, 0x02, 0xAA, 0xBB, 0x89 }, CProtocolHelper.BuildCommand(0x10, new byte[] { 0xAA, 0xBB }));
        }

        [Fact]
        public void SizesAreFourBytesBigEndian()
        {
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0x02 }, CProtocolHelper.IntTo4Bytes(0x102));
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x03 }, CProtocolHelper.GetDataSizeInBytes(new byte[3]));
        }
    }
}
