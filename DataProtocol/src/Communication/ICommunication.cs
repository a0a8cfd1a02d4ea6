namespace DataProtocol.Communication
{
    /// <summary>
    /// A byte channel to a board, used by every protocol.
    /// </summary>
    public interface ICommunication
    {
        bool IsOpen();

        E_RESULT Open();

        E_RESULT Close();

        /// <summary>
        /// Fills the whole buffer. TIMEOUT when the bytes do not arrive in time.
        /// </summary>
        E_RESULT Read(byte[] buffer);

        E_RESULT Write(byte[] data, int offset, int count);

        /// <summary>
        /// The line settings; setting them applies them to the channel.
        /// </summary>
        CSerialPortSettings Settings { get; set; }

        int BaudRate { get; set; }

        /// <summary>
        /// Set while a failed read or write is expected and must not be logged.
        /// </summary>
        bool SuppressLogMessage { get; set; }
    }
}
