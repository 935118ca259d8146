using System;
using System.Diagnostics;
using System.IO;

namespace Intel.DigitalFence
{
    public static class Logger
    {
        #region Members

        private static readonly object _syncObject = new Object();
        /// <summary>
        /// Opened once when the class is first touched, in every build, so the file is created even
        /// where the DEBUG-only writer is compiled away.
        /// </summary>
        private static TextWriter tw = OpenDebugLog();

        private const string EXCEPTION = "Exception: ";

        #endregion // Members

        #region Interface Implementation
        /// <summary>
        /// Calls to this method are removed entirely from non-DEBUG callers, including evaluation
        /// of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void WriteVerboseErrorToEventViewer(string message, Exception exception)
        {
            // Throws NullReferenceException before any logging if exception is null.
            string entry = message + Environment.NewLine + EXCEPTION + exception.Message;

            WriteEntry(entry, EventLogEntryType.Error, LoggerEvent.ERROR);
        }

        [Conditional("DEBUG")]
        public static void WriteVerboseErrorToEventViewer(string message)
        {
            WriteEntry(message, EventLogEntryType.Error, LoggerEvent.ERROR);
        }


        [Conditional("DEBUG")]
        public static void WriteVerboseInformationToEventViewer(string message)
        {
            WriteEntry(message, EventLogEntryType.Information, LoggerEvent.DEBUG);
        }

        public static void WriteInformationToEventViewer(string message)
        {
            WriteEntry(message, EventLogEntryType.Information, LoggerEvent.TRACE);
        }


        [Conditional("DEBUG")]
        public static void WriteInformationToFile(string message)
        {
            lock (_syncObject)
            {
                try
                {
                    tw.WriteLine("{0} - {1} - {2}", DateTime.Now.ToString(), System.Threading.Thread.CurrentThread.ManagedThreadId, message);
                    tw.Flush();
                }
                catch (IOException)
                {
                    // After an IO failure the writer is closed and later writes are dropped.
                    tw.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public static void WriteErrorToEventViewer(string message)
        {
            WriteEntry(message, EventLogEntryType.Error, LoggerEvent.ERROR);
        }

        public static void WriteCriticalInformationToEventViewer(string message)
        {
            WriteEntry(message, EventLogEntryType.Information, LoggerEvent.CRITICAL);
        }

        private static void WriteEntry(string entry, EventLogEntryType type, LoggerEvent eventId)
        {
            try
            {
                using (EventLog eventLog = new EventLog())
                {
                    eventLog.Source = GetSourceDescription();
                    // The enum value becomes the event ID, so renumbering LoggerEvent changes IDs
                    // already recorded in the log.
                    eventLog.WriteEntry(entry, type, (int)eventId);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A log file that can't be opened, in a folder that isn't writable or held by another
        /// process, leaves only the file log silent, and the event log still works.
        /// </summary>
        private static TextWriter OpenDebugLog()
        {
            try
            {
                return TextWriter.Synchronized(File.AppendText(AppDomain.CurrentDomain.BaseDirectory + @"\DFDebug.log"));
            }
            catch (Exception)
            {
                return TextWriter.Null;
            }
        }

        public static string GetSourceDescription()
        {
            return "Intel® Enterprise Digital Fence";
        }

        #endregion
    }
    public enum LoggerEvent
    {
        OTHER = 0,
        ERROR = 1,
        DEBUG = 2,
        TRACE = 3,
        CRITICAL = 4,
    }

}
