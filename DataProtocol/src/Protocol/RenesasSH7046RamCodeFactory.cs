// FIRMWARE PLACEHOLDER: the micro kernel, the main kernel and the write program of the SH7046
// boot mode are board firmware that cannot be had here. Each holds a few blank bytes in its
// place; replace them with the real programs.
namespace DataProtocol.Protocol
{
    /// <summary>
    /// The programs the SH7046 boot mode loads, one a stage.
    /// </summary>
    public enum SH7046PRGDATA
    {
        MICROKERNEL,
        MAINKERNEL,
        WRITEPROGRAM
    }

    /// <summary>
    /// A program for the SH7046 boot mode.
    /// </summary>
    public class RenesasSH7046RamCode
    {
        public byte[] Code { get; private set; }

        public RenesasSH7046RamCode(byte[] code)
        {
            Code = code;
        }
    }

    public static class RenesasSH7046RamCodeFactory
    {
        /// <summary>
        /// Returns the program for the given stage.
        /// </summary>
        public static RenesasSH7046RamCode GetRenesasSH7046RamCode(SH7046PRGDATA program)
        {
            switch (program)
            {
                case SH7046PRGDATA.MICROKERNEL:
                    return new RenesasSH7046RamCode(new byte[] { 0x00, 0x00, 0x00, 0x00 });
                case SH7046PRGDATA.MAINKERNEL:
                    return new RenesasSH7046RamCode(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                default:
                    return new RenesasSH7046RamCode(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            }
        }
    }
}
