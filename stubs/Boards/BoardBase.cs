// Base of the board stand-ins for tests and example runs: it plays the serial line to a board. It
// is not the boards' firmware.
using System.Collections.Generic;
using DataProtocol.Communication;

namespace Boards
{
    /// <summary>
    /// A serial line to a board that answers from its own memory. Bytes written go to the board one
    /// by one; its replies queue up until the host reads them.
    /// </summary>
    public abstract class BoardBase : ICommunication
    {
        private readonly List<byte> pending = new List<byte>();
        private readonly List<byte> replies = new List<byte>();
        private CSerialPortSettings settings;
        private bool isOpen;
        private bool disturbNextReply;

        /// <summary>
        /// The host's line rate. It starts at 9600, as a serial port does.
        /// </summary>
        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// The line settings; setting them also sets the host's line rate.
        /// </summary>
        public CSerialPortSettings Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                BaudRate = value.BaudRate;
            }
        }

        /// <summary>
        /// Kept for the protocols; the stand-ins log nothing.
        /// </summary>
        public bool SuppressLogMessage { get; set; }

        /// <summary>
        /// True between Open and Close.
        /// </summary>
        public bool IsOpen()
        {
            return isOpen;
        }

        /// <summary>
        /// Opens the line.
        /// </summary>
        public E_RESULT Open()
        {
            isOpen = true;
            return E_RESULT.OK;
        }

        /// <summary>
        /// Closes the line and drops unread input and replies. The board keeps its memory.
        /// </summary>
        public E_RESULT Close()
        {
            isOpen = false;
            pending.Clear();
            replies.Clear();
            return E_RESULT.OK;
        }

        /// <summary>
        /// Fills the whole buffer from the queued replies. TIMEOUT, consuming nothing, when fewer
        /// bytes are queued; FALSE when the line is closed.
        /// </summary>
        public E_RESULT Read(byte[] buffer)
        {
            if (!isOpen)
            {
                return E_RESULT.FALSE;
            }
            if (replies.Count < buffer.Length)
            {
                return E_RESULT.TIMEOUT;
            }
            replies.CopyTo(0, buffer, 0, buffer.Length);
            replies.RemoveRange(0, buffer.Length);
            return E_RESULT.OK;
        }

        /// <summary>
        /// Hands the bytes to the board one by one. A byte sent at a rate the board does not expect
        /// arrives garbled. FALSE when the line is closed.
        /// </summary>
        public E_RESULT Write(byte[] data, int offset, int count)
        {
            if (!isOpen)
            {
                return E_RESULT.FALSE;
            }
            for (int i = offset; i < offset + count; i++)
            {
                if (BaudRate == LineBaudRate)
                {
                    pending.Add(data[i]);
                    Receive();
                }
                else
                {
                    ReceiveGarbled(data[i]);
                }
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Line noise: flips the bits of the last byte of the next reply the board sends.
        /// </summary>
        public void DisturbNextReply()
        {
            disturbNextReply = true;
        }

        /// <summary>
        /// The rate the board expects on the line.
        /// </summary>
        protected abstract int LineBaudRate { get; }

        /// <summary>
        /// Bytes received and not yet consumed, oldest first.
        /// </summary>
        protected List<byte> Pending
        {
            get { return pending; }
        }

        /// <summary>
        /// Called after each byte received; consumes what is complete of Pending.
        /// </summary>
        protected abstract void Receive();

        /// <summary>
        /// A byte that arrived at the wrong rate. The board ignores it unless it says otherwise.
        /// </summary>
        protected virtual void ReceiveGarbled(byte value)
        {
        }

        /// <summary>
        /// Removes and returns the first count bytes of Pending.
        /// </summary>
        protected byte[] Take(int count)
        {
            byte[] bytes = pending.GetRange(0, count).ToArray();
            pending.RemoveRange(0, count);
            return bytes;
        }

        /// <summary>
        /// Sends a reply to the host.
        /// </summary>
        protected void Reply(params byte[] bytes)
        {
            byte[] reply = (byte[])bytes.Clone();
            if (disturbNextReply && reply.Length > 0)
            {
                reply[reply.Length - 1] ^= 0xFF;
                disturbNextReply = false;
            }
            replies.AddRange(reply);
        }

        /// <summary>
        /// Low byte of the sum of the bytes.
        /// </summary>
        protected static byte Sum(IEnumerable<byte> bytes)
        {
            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            return (byte)sum;
        }
    }
}
