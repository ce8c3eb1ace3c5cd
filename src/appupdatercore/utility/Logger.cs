/*
 * Process-wide log file writer, exposed as a lazily created singleton. The first access to
 * Instance reads "log.level" from SettingsManager, maps it to an ErrorLevel, and opens a new file
 * under the user's application data folder. Each Error, Warning, Info or Debug call then formats
 * one line, appends it and flushes at once. LogName must be set before that first access, because
 * the instance copies it only then. After Dispose, every write returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using System.Threading;

namespace appupdatercore.utility
{
    public class Logger : IDisposable
    {
        // Static
        public static string LogName = "LOG_NAME_NOT_SET";

        private readonly string logName;
        private readonly ErrorLevel level;
        private FileStream file;
        private readonly System.Text.UTF8Encoding utf8;
        private static readonly object syncRoot = new Object();

        // Singleton
        private static volatile Logger instance;

        private Logger(string name, ErrorLevel logLevel)
        {
            logName = name;
            // No byte order mark is written, and invalid characters are replaced rather than
            // throwing.
            utf8 = new System.Text.UTF8Encoding(false, false);

            level = logLevel;

            string logFolder = LogFolder;
                
            Directory.CreateDirectory(logFolder);
            
            // The file name carries the start time down to ten-thousandths of a second, with '-'
            // in place of ':' (not allowed in Windows file names), so each process gets its own
            // file; Append creates it when missing.
            string logFile = string.Format("{0}appupdater.{1}.log", logFolder, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-ffff"));
            file = new FileStream(logFile, FileMode.Append, FileAccess.Write);

            // Goes through Log, so this banner appears only when the configured level admits INFO.
            Log(ErrorLevel.INFO, "***************************** AppUpdater logging configured for PID " + Process.GetCurrentProcess().Id);
        }

        #region IDisposable

        /// <summary>
        /// Exceptions are swallowed; the field is nulled so Log returns false afterwards, yet
        /// Instance keeps returning this disposed logger.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (file != null)
                {
                    file.Close();
                }
                file = null;
            }
            catch
            {
            }
        }

        #endregion IDisposable

        #region path/filename

        public static string LogFolder
        {
            get
            {
                // Always ends with a backslash, so the constructor can append the file name
                // directly.
                return string.Format(@"{0}\PCDr\Update\Logs\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
        }

        #endregion

        #region write to log

        public bool Error(string message)
        {
            return Log(ErrorLevel.ERROR, message);
        }

        public bool Warning(string message)
        {
            return Log(ErrorLevel.WARNING, message);
        }

        public bool Info(string message)
        {
            return Log(ErrorLevel.INFO, message);
        }

        public bool Debug(string message)
        {
            return Log(ErrorLevel.DEBUG, message);
        }

        private bool Log(ErrorLevel msgLevel, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            // A message passes only if its level compares no greater than the configured one, so
            // this filter depends on the declared order of ErrorLevel.
            if (msgLevel > level)
            {
                return false;
            }

            if (file == null)
            {
                return false;
            }

            try
            {
                // The timestamp is taken outside the lock, so lines from concurrent threads can
                // land slightly out of time order; an unnamed thread shows as empty parentheses.
                string outMessage = string.Format("({0})({1}) {2} - {3} -- {4}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), System.Threading.Thread.CurrentThread.Name, logName, msgLevel, message);
                byte[] buffer = utf8.GetBytes(outMessage);
                
                // Serializes write plus flush across threads so lines never interleave; a write
                // failure is swallowed and reported as false.
                lock (this)
                {
                    file.Write(buffer, 0, buffer.Length);
                    file.Flush();
                }

                return true;
            }
            catch
            {
            }

            return false;
        }
        #endregion

        #region Singleton

        public static Logger Instance
        {
            get
            {
                // not the best with singleton with locking, but saves the extra step of using synclock every time

                if (instance != null) return instance;
                // Double-checked locking on a volatile field: the fast path avoids the lock once
                // built. If the constructor throws, instance stays null and the next access tries
                // again.
                lock (syncRoot)
                {
                    if (instance != null) return instance;

                    string value = SettingsManager.Instance.Value("log.level");

                    ErrorLevel assignLevel;

                    // The match is case-sensitive; a missing or unknown value such as "Debug"
                    // selects NONE.
                    switch (value)
                    {
                        case "warning":
                            assignLevel = ErrorLevel.WARNING;
                            break;
                        case "info":
                            assignLevel = ErrorLevel.INFO;
                            break;
                        case "debug":
                            assignLevel = ErrorLevel.DEBUG;
                            break;
                        case "error":
                            assignLevel = ErrorLevel.ERROR;
                            break;
                        default:
                            assignLevel = ErrorLevel.NONE;
                            break;
                    }

                    instance = new Logger(LogName, assignLevel);

                    return instance;
                }
            }
        }
        #endregion 
    }
}
