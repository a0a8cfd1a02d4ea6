/*
 * Wraps one System.IO.Ports.SerialPort as an ICommunication. Each call catches the port's
 * exceptions, logs them unless SuppressLogMessage is set, and returns an E_RESULT instead.
 * Settings or BaudRate configure the line, and Open must succeed before Read or Write. Read loops
 * until its buffer is full or the 1000 ms read timeout ends it with TIMEOUT.
 */
using System;
using System.IO.Ports;

namespace DataProtocol.Communication
{
    /// <summary>
    /// The program's channel to a board: a serial port opened by its name.
    /// </summary>
    public class CSerialPortCommunication : ICommunication
    {
        private readonly SerialPort port;
        private readonly CLogger logger;
        /// <summary>
        /// Null until Settings is assigned. The BaudRate setter writes only to the port, so after
        /// it this field can disagree with the port's actual rate.
        /// </summary>
        private CSerialPortSettings settings;

        public bool SuppressLogMessage { get; set; }

        public CSerialPortCommunication(string portName, CLogger logger)
        {
            port = new SerialPort(portName);
            // A read waits this long for the rest of its buffer before it reports TIMEOUT.
            port.ReadTimeout = 1000;
            // A write that blocks longer than this throws TimeoutException, which Write reports as
            // FALSE, not TIMEOUT.
            port.WriteTimeout = 1000;
            this.logger = logger;
        }

        public CSerialPortSettings Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                // Each value goes straight to the SerialPort, which throws for an out-of-range
                // value; this setter does not catch that exception.
                port.BaudRate = value.BaudRate;
                port.DataBits = value.DataBits;
                port.StopBits = value.StopBits;
                port.Parity = value.Parity;
                port.Handshake = value.Handshake;
            }
        }

        public int BaudRate
        {
            get { return port.BaudRate; }
            set { port.BaudRate = value; }
        }

        public bool IsOpen()
        {
            return port.IsOpen;
        }

        public E_RESULT Open()
        {
            try
            {
                port.Open();
                return E_RESULT.OK;
            }
            catch (Exception ex)
            {
                LogError(ex);
                // Also returned when the port is already open or the name does not exist; the
                // exception text only reaches the log.
                return E_RESULT.FALSE;
            }
        }

        public E_RESULT Close()
        {
            try
            {
                port.Close();
                return E_RESULT.OK;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return E_RESULT.FALSE;
            }
        }

        public E_RESULT Read(byte[] buffer)
        {
            int received = 0;
            try
            {
                // A single read may return fewer bytes than asked for, so it is repeated until the
                // buffer is full or the port's read timeout passes.
                while (received < buffer.Length)
                {
                    // Example: for an 8-byte buffer, a first read of 3 bytes makes the next call
                    // ask for 5 bytes at offset 3. An empty buffer skips the loop and returns OK.
                    received += port.Read(buffer, received, buffer.Length - received);
                }
                return E_RESULT.OK;
            }
            catch (TimeoutException ex)
            {
                LogError(ex);
                // Bytes that arrived before the timeout stay in the buffer, but their count is not
                // reported.
                return E_RESULT.TIMEOUT;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return E_RESULT.FALSE;
            }
        }

        public E_RESULT Write(byte[] data, int offset, int count)
        {
            try
            {
                port.Write(data, offset, count);
                return E_RESULT.OK;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return E_RESULT.FALSE;
            }
        }

        private void LogError(Exception ex)
        {
            if (!SuppressLogMessage)
            {
                logger.Log(this, "COM_Error", port.PortName, ex.Message);
            }
        }
    }
}
