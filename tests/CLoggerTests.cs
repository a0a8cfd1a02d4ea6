/*
 * Checks CLogger. It passes each message to a callback or a file, translates resource keys by its
 * Culture, and prints DEBUG messages to the console. The callback runs apart from the caller, so
 * every test reads results only after waitForFinish and close. The received list is locked because
 * the callback adds to it from another thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using DataProtocol;
using DataProtocol.Protocol;
using Xunit;

namespace UpdaterTests
{
    public class CLoggerTests
    {
        private readonly List<string> received = new List<string>();

        private CLogger NewLogger(bool console = false)
        {
            // Fixing the culture to the invariant one makes resource lookups give English text on
            // any machine.
            var logger = new CLogger(msg => { lock (received) received.Add(msg); }, console);
            logger.Culture = CultureInfo.InvariantCulture;
            return logger;
        }

        /// <summary>
        /// waitForFinish lets queued messages reach the callback before close, so the joined string
        /// holds everything logged so far.
        /// </summary>
        private string Received(CLogger logger)
        {
            logger.waitForFinish();
            logger.close();
            lock (received) return string.Concat(received);
        }

        [Fact]
        public void InfoMessagesReachTheCallbackEachAfterANewline()
        {
            CLogger logger = NewLogger();
            logger.Log(this, "A");
            logger.Log(this, "B");
            // Each message reaches the callback with a leading "\n", so two messages join as
            // "\nA\nB".
            Assert.Equal("\nA\nB", Received(logger));
        }

        [Fact]
        public void DebugMessagesGoToTheConsoleNotToTheCallback()
        {
            CLogger logger = NewLogger(true);
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                logger.Log(this, "hidden", E_DEBUG_LEVEL.DEBUG);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("", Received(logger));
            // The console line puts the sender's type name before the text, while the callback
            // gets nothing for a DEBUG message.
            Assert.Contains("CLoggerTests: hidden", captured.ToString());
        }

        [Fact]
        public void AnExistingLogFileGetsSenderAndText()
        {
            // GetTempFileName already creates the file, so the logger writes into an existing
            // empty file. The line it writes is "Sender: text" followed by the platform newline.
            string file = Path.GetTempFileName();
            var logger = new CLogger(file);
            logger.Log(this, "written");
            logger.close();
            Assert.Equal("CLoggerTests: written" + Environment.NewLine, File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void ResourceKeysAreTranslatedAndTemplatesFilled()
        {
            CLogger logger = NewLogger();
            logger.Log(this, "UPSH_MicroKernel");
            // A known key is replaced by its text and an unknown string passes through unchanged.
            // A key with placeholders gets the arguments filled in, and plain text gets them
            // appended. So "Page {0}" is not a key: with "3" and "7" its placeholder stays and it
            // becomes "Page {0}37".
            logger.Log(this, "no such key");
            logger.Log(this, "UP_WritePage", "0x0100");
            logger.Log(this, "plain ", "p1");
            logger.Log(this, "UP_Checksum", "0x0001", "0x0002");
            logger.Log(this, "Page {0}", "3", "7");
            // A new Culture applies to later messages only, so the same key now comes back in
            // German.
            logger.Culture = new CultureInfo("de");
            logger.Log(this, "UPSH_MicroKernel");
            Assert.Equal("\nLoading the micro kernel\nno such key\nWriting page 0x0100\nplain p1"
                + "\nChecksum of the device 0x0001, of the file 0x0002\nPage {0}37\nMikrokernel wird geladen", Received(logger));
        }

        [Fact]
        public void DeliveryGoesOnAfterTheCallbackThrows()
        {
            int calls = 0;
            var logger = new CLogger(msg =>
            {
                // Only the first call throws. The logger keeps delivering, so "lost" is dropped
                // and "delivered" still arrives.
                if (Interlocked.Increment(ref calls) == 1)
                {
                    throw new InvalidOperationException();
                }
                lock (received) received.Add(msg);
            }, false);
            logger.Log(this, "lost");
            // Waits until the throwing call has run before logging again, so the second message
            // can't be the one that throws.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref calls) > 0, 5000));
            logger.Log(this, "delivered");
            Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count > 0; }, 5000));
            Assert.Equal("\ndelivered", Received(logger));
        }

        [Fact]
        public void CloseEndsDelivery()
        {
            CLogger logger = NewLogger();
            logger.Log(this, "before");
            Assert.Equal("\nbefore", Received(logger));
            // After close, Log still returns but the message never reaches the callback. The sleep
            // gives any late delivery time to appear.
            logger.Log(this, "after");
            Thread.Sleep(100);
            lock (received) Assert.Equal("\nbefore", string.Concat(received));
        }
    }
}
