using System;
using System.Linq;
using System.IO.Ports;
using DataProtocol.Communication;
using DataProtocol.Exceptions;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// This class is an helper for Protocol.
    /// </summary>
    public class CProtocolHelper
    {

        /// <summary>
        /// Calculates checksum.
        /// </summary>
        /// <param name="data">Data to process.</param>
        /// <returns>Checksum.</returns>
        public static byte CalculateChecksum(byte[] data)
        {
            // The sum is kept in a uint so it cannot wrap while adding, and only its low byte
            // reaches the result.
            uint sum = 0;
            //ADD EACH BYTE TO THE TOTAL OF THE SUM
            foreach (byte dataByte in data) sum += dataByte;
            // This is the two's complement of the byte sum, so the data plus the checksum add to 0
            // modulo 256. For example {0x01, 0x02} sums to 3 and gives 0xFD. Empty data gives 0.
            sum = (~sum + 0x01)& 0xffff;

            return ((byte)sum);
        }

        /// <summary>
        /// Build command command.
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="data">Data</param>
        /// <returns>Array of byte which cotains the full command.</returns>
        public static byte[] BuildCommand(byte command, byte[] data)
        {
            
            // The frame is command, length, data, checksum. The length byte counts data only and
            // wraps above 255 bytes. The checksum also covers the command and the length. This
            // layout and checksum rule differ from SendCommand in CProtocolRamMonitorNordavia, so
            // frames from the two cannot be mixed.
            var length = (byte)data.Length;
            var packet = new byte[] { command, length }.Concat(data).ToArray();
            var checksum = CalculateChecksum(packet);
            return packet.Concat(new byte[] { checksum }).ToArray();
        }

        /// <summary>
        /// Verifies the checksum of a command.
        /// </summary>
        /// <param name="data">Datas of the command.</param>
        /// <param name="checksum">Checksum of the command.</param>
        /// <returns>True - if command match with the checksum, false else.</returns>
        public static bool VerifyChecksum(byte[] data, byte checksum)
        {
            // data must not include the checksum byte itself.
            return CalculateChecksum(data) == checksum;
        }

        /// <summary>
        /// Gets the size of the array, coded with 4 bytes, as defined in the specifications.
        /// </summary>
        /// <param name="data">Array of data.</param>
        /// <returns>The size of the array, coded using 4 bytes. </returns>
        public static byte[] GetDataSizeInBytes(byte[] data)
        {
            return IntTo4Bytes((uint)data.Length);
        }

        /// <summary>
        /// Converts an from to array of byte.
        /// </summary>
        /// <param name="i">Int to convert.</param>
        /// <returns>Array of byte.</returns>
        public static byte[] IntTo4Bytes(uint i)
        {
            var result = new byte[4];

            // The result is always big-endian, most significant byte first, whatever the host
            // order. For example 0x00000102 becomes {0x00, 0x00, 0x01, 0x02}.
            if (BitConverter.IsLittleEndian)
                result = BitConverter.GetBytes(i).Reverse().ToArray();
            else
                result = BitConverter.GetBytes(i);
            return result;
        }

        /// <summary>
        /// While reading, send the read command until receiving good data or until retryTimeout is reached.
        /// </summary>
        /// <param name="communicationObj">The communication object</param>
        /// <param name="numberOfByteToRead">The number of byte to read</param>
        /// <param name="retryTimeout">Number of retry</param>
        /// <returns>The readed data</returns>
        public static byte[] ReadNumberOfBytes(ICommunication communicationObj, int numberOfByteToRead, int retryTimeout = 0)
        {
            byte[] readData = new byte[numberOfByteToRead];
            E_RESULT readRes = E_RESULT.FALSE;

            // Only TIMEOUT is retried, and any other failure ends the loop at once. The condition
            // uses <=, so the read runs up to retryTimeout + 1 times and retryTimeout 0 means one
            // read. In CProtocolRamMonitorNordavia.ReadCommandData, 1 means one read.
            int currentRetryCount = 0;
            do
            {
                // Log suppression is switched on only around the read itself.
                communicationObj.SuppressLogMessage = true;
                readRes = communicationObj.Read(readData);
                communicationObj.SuppressLogMessage = false;
                currentRetryCount++;
            } while (readRes == E_RESULT.TIMEOUT && currentRetryCount <= retryTimeout);

            // Failure is reported by exception, so the caller never gets a partly filled buffer.
            if (readRes != E_RESULT.OK)
                throw new DUACanNotReadResponseException("Cannot read " + numberOfByteToRead + " bytes");
            else
                return readData;
        }

        /// <summary>
        /// Write bytes using the given communication object, throw an exception if there is an error
        /// </summary>
        /// <param name="communicationObj">The communication object to use.</param>
        /// <param name="data">The data to write.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length; 0 writes the rest of the data from the offset.</param>
        public static void WriteBytes(ICommunication communicationObj, byte[] data, int offset, int length = 0)
        {
            // Any result other than OK becomes an exception.
            if (communicationObj.Write(data, offset, length == 0 ? data.Length - offset : length) != E_RESULT.OK)
                throw new DUASendCommandException("Cannot write");
        }
    }
}
