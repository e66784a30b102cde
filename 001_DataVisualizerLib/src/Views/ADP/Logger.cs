using System;
using System.IO;
using System.Threading.Tasks;

namespace DataVisualizerLib.Views.ADP
{
    /// <summary>
    /// Writes log lines into a timestamped text file in the log directory.
    /// The file is created when the logger is first used and stays open until cleanup.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// All state is static, so there is one log file per process until Cleanup, after which the
        /// next GetInstance opens a new one.
        /// </summary>
        private static Logger _instance;
        private static string _logFilePath; //File location string
        private static TextWriter logFile;
        private static string _logPath;
        private static readonly object _sync = new object();

        public static string LogPath
        {
            get { return _logPath; }
            set
            {
                // A changed path produces a new timestamped file name. An already open writer
                // keeps writing the previous file until Cleanup.
                if (_logPath == null || !_logPath.Equals(value))
                {
                    _logPath = value;
                    _logFilePath = _logPath + "\\DV_LOG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log";
                }
            }
        }

        string _defaultLogPath = "C:\\ProgramData\\Teltarex\\Logs\\";
        /// <summary>
        /// Creates the log directory and opens a new log file.
        /// </summary>
        private Logger()
        {
            if (string.IsNullOrEmpty(_logPath))
                _logPath = _defaultLogPath;
            Directory.CreateDirectory(LogPath);
            _logFilePath = _logPath + "\\DV_LOG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log";
            // The file is opened in append mode. Synchronized serialises the writes coming from
            // concurrent background tasks.
            logFile = TextWriter.Synchronized(new StreamWriter(_logFilePath, true));
        }

        /// <summary>
        /// If the instance of the logs does not already exist, create it.
        /// </summary>
        /// <returns></returns>
        public static Logger GetInstance()
        {
            return _instance ?? (_instance = new Logger());
        }

        /// <summary>
        /// Flushes and closes the log file and drops the current instance.
        /// </summary>
        public static void Cleanup()
        {
            lock (_sync)
            {
                if (_logFilePath != null && logFile != null)
                {
                    logFile.Flush();
                    logFile.Close();
                }
                logFile = null;
                _instance = null;
            }
        }

        /// <summary>
        /// Appends a line to the log file on a background task.
        /// </summary>
        public void Write(string s)
        {
            // After Cleanup, the writer reopens at _logFilePath and appends to the same file.
            lock (_sync)
            {
                if (logFile == null)
                    logFile = TextWriter.Synchronized(new StreamWriter(_logFilePath, true));
            }

            // The line is written on a pool task, so Write returns before it reaches the file.
            Task.Factory.StartNew(() =>
            {
                lock (_sync)
                {
                    if (logFile != null)
                    {
                        logFile.WriteLine(s);
                        logFile.Flush();
                    }
                    else
                    {
                        using (var w = new StreamWriter(_logFilePath, true))
                            w.WriteLine(s);
                    }
                }
            }
            );
        }
    }
}
