/*
 * Formats log messages and sends each one to an optional log file and then to either the console
 * or a caller-supplied callback. Every Log overload takes the last dot-separated segment of the
 * sender's ToString as its name. It looks the tag up in the Strings resources for Culture, falls
 * back to the tag text itself, and fills in any parameters before passing the result to
 * toCallback. Messages bound for the callback go into a shared concurrent queue that a background
 * thread drains in batches. waitForFinish and setCallback wait for that queue to empty, and close
 * flushes the file and stops the thread.
 */
using DataProtocol.Protocol;
using DataProtocol.Resource;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DataProtocol
{
    public class CLogger
    {
        private Thread threadToCallBack;
        private const E_DEBUG_LEVEL DEBUG_LEVEL = E_DEBUG_LEVEL.INFO;
        private cbLogMsg fnCB;
        private StringBuilder sb;
        public bool EnableLogConsole { get; set; }
        private StreamWriter logFile;
        /// <summary>
        /// Poll period in milliseconds, shared by the delivery loop and waitForFinish.
        /// </summary>
        private int CALLBACKINTERVAL = 20;
        public virtual CultureInfo Culture { get; set; }
        /// <summary>
        /// Written by toCallback on whatever thread logs and drained only by the delivery thread,
        /// so no extra locking is needed.
        /// </summary>
        private ConcurrentQueue<String> queue = new ConcurrentQueue<String>();


        /// <summary>
        /// Runs forever on the delivery thread and stops when close aborts it or the process ends.
        /// Every 20 ms it drains the whole queue into one string, so the callback gets one call per
        /// batch, not one per Log call. A batch whose callback throws is dropped.
        /// </summary>
        private void cbLogMsgToCallback()
        {
            while (true)
            {
                String message;
                string wholeMessage = string.Empty;
                while (queue.TryDequeue(out message))
                {
                    if (message != null)
                        wholeMessage += message;
                }
                if (wholeMessage != string.Empty)
                {
                    try
                    {
                        fnCB(wholeMessage);
                    }
                    catch (Exception) { }
                }
                Thread.Sleep(CALLBACKINTERVAL);
            }
        }

        public void waitForFinish()
        {
            // Polling stops when the thread has dequeued everything. The callback for that last
            // batch may still be running, so the extra two intervals below give it time to finish.
            while (!queue.IsEmpty)
            {
                Thread.Sleep(CALLBACKINTERVAL);
            }
            Thread.Sleep(2 * CALLBACKINTERVAL);
        }

        private void init()
        {
            // The abort raised by close lands here. The thread runs in the background, so a
            // logger that is never closed does not keep the process alive.
            threadToCallBack = new Thread(() =>
            {
                try
                {
                    cbLogMsgToCallback();
                }
                catch { }
            });
            threadToCallBack.IsBackground = true;
            threadToCallBack.Start();
        }

        public CLogger()
        {
            fnCB = null;
            sb = new StringBuilder();
            EnableLogConsole = true;
            init();
        }

        /// <summary>
        /// The file is opened only if it already exists, and StreamWriter(path) overwrites its
        /// contents. A missing file means no file output.
        /// </summary>
        public CLogger(string logfilename) : this()
        {
            if (File.Exists(logfilename))
            {
                logFile = new StreamWriter(logfilename);
            }
            else
            {
                logFile = null;
            }
        }

        public void close()
        {
            if (logFile != null && logFile.BaseStream != null)
            {
                logFile.Flush();
                logFile.Close();
            }
            threadToCallBack.Abort();
        }

        /// <summary>
        /// EnableLogConsole is not set here, so it keeps its default of false.
        /// </summary>
        public CLogger(cbLogMsg _callbackFunction)
        {
            fnCB = _callbackFunction;
            init();
        }

        public CLogger(cbLogMsg _callbackFunction, bool enableConsole) : this(_callbackFunction)
        {
            EnableLogConsole = enableConsole;
        }

        /// <summary>
        /// Chaining with false turns console output off. The file rule is the same as in the
        /// file-only constructor.
        /// </summary>
        public CLogger(cbLogMsg _callbackFunction, string logfilename) : this(_callbackFunction, false)
        {
            if (File.Exists(logfilename))
            {
                logFile = new StreamWriter(logfilename);
            }
            else
            {
                logFile = null;
            }
        }

        public void setCallback(cbLogMsg _callbackFunction)
        {
            // Waiting first lets messages already queued be delivered through the old callback
            // before the field is swapped.
            waitForFinish();
            fnCB = _callbackFunction;
        }

        private void toCallback(string _who, string _msg, E_DEBUG_LEVEL _debugLevel)
        {
            toCallback(_who, _msg, _debugLevel, true);
        }

        private void toCallback(string _who, string _msg, E_DEBUG_LEVEL _debugLevel, bool _NewLine)
        {
            // The file gets every message, whatever its level or route, always as a full line with
            // the sender prefix, even when _NewLine is false.
            if (logFile != null && logFile.BaseStream != null)
            {
                logFile.WriteLine(_who + ": " + _msg);
            }

            // Console output is used when no callback is set, or for levels that compare above
            // INFO. Those levels never reach the callback.
            if (fnCB == null || _debugLevel > E_DEBUG_LEVEL.INFO)
            {
                if (EnableLogConsole)
                {
                    if (_NewLine)
                    {
                        Console.WriteLine(_who + ": " + _msg);
                    }
                    else
                    {
                        Console.Write(_who + ": " + _msg);
                    }
                }
            }
            else
            {
                // Queued text has no sender prefix, and the newline goes before the message rather
                // than after it.
                if (_NewLine)
                    queue.Enqueue("\n" + _msg);
                else
                    queue.Enqueue(_msg);
            }
        }

        public void Log(object _Who, string _tag)
        {
            Log(_Who, _tag, E_DEBUG_LEVEL.INFO, true);
        }

        public void Log(object _Who, string _tag, bool _NewLine)
        {
            Log(_Who, _tag, E_DEBUG_LEVEL.INFO, _NewLine);
        }

        public void Log(object _Who, string _tag, E_DEBUG_LEVEL debugLevel)
        {
            Log(_Who, _tag, debugLevel, true);
        }

        public void Log(object _Who, string _tag, E_DEBUG_LEVEL debugLevel, bool _NewLine)
        {
            // For example, a sender whose ToString is "DataProtocol.Updater.MemoryMap" logs as
            // "MemoryMap".
            String who = _Who.ToString().Split('.').Last();
            // When Culture is null, ResourceManager uses the current UI culture.
            String msg = Strings.ResourceManager.GetString(_tag, Culture);
            if (msg == null)
                msg = _tag;
            toCallback(who, msg, debugLevel, _NewLine);
        }

        public void Log(object _Who, string _tag, string _p1)
        {
            Log(_Who, _tag, _p1, E_DEBUG_LEVEL.INFO);
        }
        public void Log(object _Who, string _tag, string _p1, E_DEBUG_LEVEL debugLevel)
        {
            String who = _Who.ToString().Split('.').Last();
            StringBuilder m = new StringBuilder();
            string s = Strings.ResourceManager.GetString(_tag, Culture);
            if (s == null)
            {
                s = _tag;
            }

            // A template "Read {0} bytes" with "12" gives "Read 12 bytes". A template "Done" with
            // "ok" has no placeholder, so the text is simply appended and gives "Doneok".
            if (s.Contains("{0}"))
            {
                m.AppendFormat(s, _p1);
            }
            else
            {
                m.Append(s);
                m.Append(_p1);
            }

            toCallback(who, m.ToString(), debugLevel);
        }

        public void Log(object _Who, string _tag, string _p1, string _p2)
        {
            Log(_Who, _tag, _p1, _p2, E_DEBUG_LEVEL.INFO);
        }

        public void Log(object _Who, string _tag, string _p1, string _p2, E_DEBUG_LEVEL debugLevel)
        {
            String who = _Who.ToString().Split('.').Last();
            StringBuilder m = new StringBuilder();
            string s = Strings.ResourceManager.GetString(_tag, Culture);
            if (s == null)
            {
                s = _tag;
            }
            // Both placeholders must be present. A template with only {0} is not formatted: it
            // keeps "{0}" literally and has _p1 and _p2 appended after it.
            if (s.Contains("{0}") && s.Contains("{1}"))
            {
                m.AppendFormat(s, _p1, _p2);
            }
            else
            {
                m.Append(s);
                m.Append(_p1);
                m.Append(_p2);
            }
            toCallback(who, m.ToString(), debugLevel);
        }
    }
}
