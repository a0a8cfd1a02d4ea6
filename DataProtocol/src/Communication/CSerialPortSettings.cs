/*
 * Holds the five line settings as values fixed at construction. CSerialPortCommunication.Settings
 * copies them onto its port.
 */
using System.IO.Ports;

namespace DataProtocol.Communication
{
    /// <summary>
    /// Line settings of a serial port.
    /// </summary>
    public class CSerialPortSettings
    {
        public int BaudRate { get; private set; }
        public int DataBits { get; private set; }
        public StopBits StopBits { get; private set; }
        public Parity Parity { get; private set; }
        public Handshake Handshake { get; private set; }

        public CSerialPortSettings(int baudRate, int dataBits, StopBits stopBits, Parity parity, Handshake handshake)
        {
            // No value is checked here; an invalid one fails only when it is assigned to a
            // SerialPort.
            BaudRate = baudRate;
            DataBits = dataBits;
            StopBits = stopBits;
            Parity = parity;
            Handshake = handshake;
        }
    }
}
