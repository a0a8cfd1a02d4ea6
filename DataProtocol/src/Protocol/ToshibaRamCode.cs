// FIRMWARE PLACEHOLDER: the RAM program that the Toshiba boot ROM loads is board firmware that
// cannot be had here. Code holds a few blank bytes in its place; replace them with the real
// program. StorageAddress and CodeSize follow from it.
namespace DataProtocol.Protocol
{
    /// <summary>
    /// The RAM program that CProtocolToshiba.TransferRamProgram sends to the boot ROM.
    /// </summary>
    public class ToshibaRamCode
    {
        /// <summary>
        /// RAM address the program is stored at, big-endian.
        /// </summary>
        public byte[] StorageAddress { get; private set; }

        /// <summary>
        /// Length of Code, big-endian in two bytes.
        /// </summary>
        public byte[] CodeSize { get; private set; }

        public byte[] Code { get; private set; }

        public ToshibaRamCode()
        {
            Code = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            StorageAddress = new byte[] { 0x00, 0x00, 0x08, 0x00 };
            CodeSize = new byte[] { (byte)(Code.Length >> 8), (byte)Code.Length };
        }
    }
}
