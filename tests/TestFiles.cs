using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DataProtocol;
using DataProtocol.Communication;

namespace UpdaterTests
{
    /// <summary>
    /// A logger whose messages a test reads.
    /// </summary>
    internal sealed class LogCapture
    {
        private readonly StringBuilder text = new StringBuilder();

        public LogCapture()
        {
            Logger = new CLogger(msg => { lock (text) text.Append(msg); });
            Logger.Culture = CultureInfo.InvariantCulture;
        }

        public CLogger Logger { get; private set; }

        public string Text
        {
            get
            {
                Logger.waitForFinish();
                lock (text) return text.ToString();
            }
        }
    }

    /// <summary>
    /// A line to a board on which the reads numbered firstFailing to lastFailing (from 1) fail with
    /// failure. A read that times out leaves the reply on the line; any other failure loses it.
    /// </summary>
    internal sealed class FaultyLine : ICommunication
    {
        private readonly ICommunication board;
        private readonly int firstFailing;
        private readonly int lastFailing;
        private readonly E_RESULT failure;

        public FaultyLine(ICommunication board, int firstFailing, int lastFailing, E_RESULT failure)
        {
            this.board = board;
            this.firstFailing = firstFailing;
            this.lastFailing = lastFailing;
            this.failure = failure;
        }

        public int Reads { get; private set; }

        public CSerialPortSettings Settings
        {
            get { return board.Settings; }
            set { board.Settings = value; }
        }

        public int BaudRate
        {
            get { return board.BaudRate; }
            set { board.BaudRate = value; }
        }

        public bool SuppressLogMessage { get; set; }

        public bool IsOpen()
        {
            return board.IsOpen();
        }

        public E_RESULT Open()
        {
            return board.Open();
        }

        public E_RESULT Close()
        {
            return board.Close();
        }

        public E_RESULT Write(byte[] data, int offset, int count)
        {
            return board.Write(data, offset, count);
        }

        public E_RESULT Read(byte[] buffer)
        {
            Reads++;
            if (Reads < firstFailing || Reads > lastFailing)
            {
                return board.Read(buffer);
            }
            if (failure != E_RESULT.TIMEOUT)
            {
                board.Read(buffer);
            }
            return failure;
        }
    }

    /// <summary>
    /// Files the tests hand to the parsers.
    /// </summary>
    internal static class TestFiles
    {
        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        /// <summary>
        /// An S-record file (S3 records of 16 bytes) holding data from start on.
        /// </summary>
        public static string SRecord(uint start, byte[] data)
        {
            var lines = new List<string>();
            for (int i = 0; i < data.Length; i += 16)
            {
                byte[] address = BitConverter.GetBytes(start + (uint)i).Reverse().ToArray();
                byte[] body = new[] { (byte)(address.Length + Math.Min(16, data.Length - i) + 1) }.Concat(address).Concat(data.Skip(i).Take(16)).ToArray();
                lines.Add("S3" + BitConverter.ToString(body).Replace("-", "") + ((byte)~body.Sum(b => b)).ToString("X2"));
            }
            string file = TempFile(".s19");
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// count bytes of a pattern that holds no 0xFF.
        /// </summary>
        public static byte[] Pattern(int count, int seed)
        {
            return Enumerable.Range(0, count).Select(i => (byte)((i * 7 + seed) % 255)).ToArray();
        }
    }
}
