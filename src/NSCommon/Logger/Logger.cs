/*
 * Echoes messages to the console and, once Init has chosen a folder, appends them to a per-source
 * log file through a background writer thread. Log calls queue messages; the ThreadedLogger thread
 * drains the queue in batches and appends under a lock it shares with an hourly timer that renames
 * a log over 2 MB to ".old". File logging works only after Init succeeds; before that, or after a
 * setup failure, IsEnabled stays false and Log does nothing.
 */
using System;
using System.IO;
using System.Threading;

namespace NSCommon.Logger
{
    /// <summary>
    /// Rudimentary logger class.
    /// </summary>
    static class Logger
    {
        private static ThreadedLogger fileLogger;
        /// <summary>
        /// Shared by ThreadedLogger appends and the rotation rename, so a file is never moved while
        /// a line is being appended.
        /// </summary>
        private static object fileLock = new object();
        public static bool IsEnabled { get; private set; }

        static bool setupLogger(string basepath, string source)
        {
            try
            {
                // For example, a base path of C:\ProgramData with source "Handler" gives
                // C:\ProgramData\NativeSoftphone2\ns2Handler.log.
                string outputPath = Path.Combine(basepath, "NativeSoftphone2");
                string logfile = Path.Combine(outputPath, "ns2" + source + ".log");

                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                fileLogger = new ThreadedLogger(logfile, fileLock);
                IsEnabled = true;
            }
            catch (Exception)
            {
                IsEnabled = false;
            }

            return IsEnabled;
        }

        internal static void Init(string source)
        {
            try
            {
                // The SYSTEM account logs under the machine-wide application data folder; any
                // other user logs under their own roaming application data folder.
                if (Environment.UserName == "SYSTEM")
                {
                    setupLogger(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData), source);
                }
                else
                {
                    setupLogger(Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData), source);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// First fires one second after the class is initialized, then every 60 minutes. Exceptions
        /// are swallowed, including the one thrown while fileLogger is still null before Init.
        /// msMinute is a const, so using it here before its declaration is valid.
        /// </summary>
        private static readonly Timer logTimer = new Timer(state => {
            try
            {
                checkDoRotate();
            }
            catch(Exception) { }
        }, null, 1000, 60 * msMinute); // every hour
        private const int msMinute = 60000;

        /// <summary>
        /// Args are applied only when some are given, so a message containing braces prints as-is
        /// without args. The file copy is written only when fileSource is given, and fileSource
        /// becomes the context tag.
        /// </summary>
        internal static void Write(string message, string fileSource = null, params string[] args)
        {
            if(args != null && args.Length > 0)
            {
                message = string.Format(message, args);
            }

            Console.Write(message);
            if(fileSource != null)
            {
                Log(message, fileSource);
            }
        }

        internal static void WriteLine(string message, string fileSource = null, params string[] args)
        {
            if (args != null && args.Length > 0)
            {
                message = string.Format(message, args);
            }

            Console.WriteLine(message);

            if(fileSource != null)
            {
                Log(message, fileSource);
            }
        }

        /// <summary>
        /// Formatting happens inside ThreadedLogger.Log. Any error is swallowed, so logging never
        /// throws to the caller.
        /// </summary>
        internal static void Log(string message, string context, params string[] args)
        {
            if(IsEnabled)
            {
                try
                {
                    fileLogger.Log(message, context, args);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void checkDoRotate()
        {
            FileInfo file = new FileInfo(fileLogger.LogFile);
            // check if too big
            if(file.Exists && file.Length > 2097152) // 2 MB
            {
                string log = fileLogger.LogFile;
                string old = log + ".old";

                FileInfo oldFile = new FileInfo(old);
                // Only one older generation is kept. File.Move fails if the target exists, so the
                // old copy is deleted first.
                if(oldFile.Exists)
                {
                    File.Delete(old);
                }

                lock (fileLock)
                {
                    // The next append recreates the log, because File.AppendText creates a missing
                    // file.
                    File.Move(log, old);
                }
            }
        }
    }

    class LogMessage
    {
        public readonly string Message;
        public readonly string Source;
        public LogMessage(string message, string source)
        {
            Message = message;
            Source = source;
        }
    }

    /// <summary>
    /// A single consumer thread drains a locked queue. hasNewItems wakes it, terminate stops it,
    /// and waiting is set while the queue is empty so that Flush can block on it.
    /// </summary>
    class ThreadedLogger : IDisposable
    {
        public string LogFile { get; private set; }
        private Thread loggingThread;
        private object writeLock;
        private System.Collections.Generic.Queue<LogMessage> queue = new System.Collections.Generic.Queue<LogMessage>();
        private ManualResetEvent hasNewItems = new ManualResetEvent(false);
        private ManualResetEvent terminate = new ManualResetEvent(false);
        private ManualResetEvent waiting = new ManualResetEvent(false);

        public ThreadedLogger(string logfile, object writeLock)
        {
            this.writeLock = writeLock;
            LogFile = logfile;
            loggingThread = new Thread(ProcessQueue);
            // As a background thread it does not keep the process alive, so queued lines may be
            // lost when the process exits.
            loggingThread.IsBackground = true;
            loggingThread.Start();
        }

        private void ProcessQueue()
        {
            while (true)
            {
                lock (queue)
                {
                    // waiting is set under the queue lock, so it cannot overwrite the Reset made
                    // by a concurrent Log that has just enqueued.
                    if (queue.Count == 0) waiting.Set();
                }
                // WaitAny reports the lowest signalled index, so if items and termination are both
                // pending, the batch is written before the thread returns.
                if (WaitHandle.WaitAny(new WaitHandle[] { hasNewItems, terminate }) == 1)
                {
                    return;
                }
                // The event is reset before the snapshot is taken. A message enqueued after the
                // copy sets it again and triggers another pass, so no message is stranded.
                hasNewItems.Reset();
                waiting.Reset();

                System.Collections.Generic.Queue<LogMessage> localQueue;
                lock (queue)
                {
                    // The queue is copied and cleared under the lock, and the file I/O happens
                    // outside it, so producers never wait on disk writes.
                    localQueue = new System.Collections.Generic.Queue<LogMessage>(queue);
                    queue.Clear();
                }

                foreach (LogMessage message in localQueue)
                {
                    AsyncLogMessage(message);
                }
            }
        }

        public void Log(string message, string context, string[] args)
        {
            LogMessage logMessage;

            if (args != null && args.Length > 0)
            {
                message = string.Format(message, args);
            }

            logMessage = new LogMessage(message, context);
            
            lock (queue)
            {
                queue.Enqueue(logMessage);
                // Reset under the same lock as the enqueue, so Flush cannot return before this
                // message is written.
                waiting.Reset();
            }

            hasNewItems.Set();
        }

        private void AsyncLogMessage(LogMessage message)
        {
            string logString = getLogString(message);

            lock (writeLock)
            {
                // The file is opened and closed for each message, which lets rotation rename it
                // between writes.
                using (StreamWriter w = File.AppendText(LogFile))
                {
                    w.WriteLine(logString);
                    w.Close();
                }
            }
        }

        private static string getLogString(LogMessage message)
        {
            string logMessage = message.Message;
            string logContext = message.Source;
            // Lines take the form "[short date long time] [context] message", in the current
            // culture's formats; a null or empty source is tagged "unknown".
            if (logContext == null || logContext.Length == 0)
            {
                logContext = "unknown";
            }

            DateTime now = DateTime.Now;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(30 + logContext.Length + logMessage.Length);
            sb.Append("[");
            sb.Append(now.ToShortDateString());
            sb.Append(" ");
            sb.Append(now.ToLongTimeString());
            sb.Append("] [");
            sb.Append(logContext);
            sb.Append("] ");
            sb.Append(logMessage);
            
            return sb.ToString();
        }

        public void Flush()
        {
            // Blocks until the writer thread has emptied the queue. This includes the wait before
            // the thread's first pass, since waiting starts unset.
            waiting.WaitOne();
        }

        public void Dispose()
        {
            terminate.Set();
            loggingThread.Join();
        }

    }
}
