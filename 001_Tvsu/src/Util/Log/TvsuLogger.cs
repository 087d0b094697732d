using System;
using System.IO;
using Microsoft.Win32;

using Tvt.Util.Log;
using Tvt.Util;

namespace Tvsu.Util.Log
{
    /// <summary>
    ///一个专用的记录log的类，专门用于TVSU的log记录
    ///</summary>
    public class TvsuLogger
    {
        // The install directory of the app
        private const string KEY_INSTALL_NAME = "InstallationDir";
        /// <summary>
        /// Joined by plain concatenation with DEFAULT_KEY_LOG_NAME, which starts with a backslash,
        /// to form the HKLM subkey holding the log settings.
        /// </summary>
        private const string KEY_INSTALL_PATH = @"Software\Evritra\System Update";

        // The name of the log file name
        private const string DEFAULT_KEY_LOG_NAME = @"\Preferences\UCSettings\Log";
        // The logs folder under the app data folder
        private const string LOGS_FOLDER = @"logs\";

        // The value of the Key is the logFileName
        private const string KEY_LOG_NAME = "FileName";

        // The value of the Key is the log level value
        private const string KEY_LOG_LEVEL = "Level";

        /// <summary>
        /// Used when the registry gives no file name. GetCurrentLogName then stamps it, e.g.
        /// "tvsu.log" becomes "tvsu_240301120713.log".
        /// </summary>
        private const string DEF_LOG_NAME = "tvsu.log";

        // The log level set
        private const string DEF_LOG_LEVEL = "Info";

        // Count log life days
        private readonly int logLifeDays = 3;
        
        private const string BUILDDATE = "BuildDate";
        private const string BUILDVERSION = "Version";
        private const string TVSU_BUILD = "Evritra System Update build: ";

        // logger
        private ILogger logger;

        // The log directory
        private string logDir;

        // log path file name 
        private static string logName;

        // log level
        private static string logLevel;

        private static TvsuLogger instance;
        
        /// <summary>
        /// The order matters. The folder must exist before the log file is opened. The level is
        /// read before it is applied. Old files are removed last, because removeFile reports
        /// failures through logger.
        /// </summary>
        private TvsuLogger()
        {
            // Get the real log file full name
            string appDataPath = Path.Combine(System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\SystemUpdate\");

            logDir = Path.Combine(appDataPath, LOGS_FOLDER);
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // The name is computed once per instance, so each process run writes a new
            // time-stamped file rather than appending to an old one.
            logName = GetCurrentLogName();

            // This can be null when the key or value is absent. The LogLevel getter then falls
            // back to Info.
            logLevel = GetRegValue(KEY_INSTALL_PATH + DEFAULT_KEY_LOG_NAME, KEY_LOG_LEVEL);
            
            logger = new TvtLogger(Path.Combine(logDir, LogName));

            // Initialize the logger level
            string buildDate = GetRegValue(KEY_INSTALL_PATH, BUILDDATE);
            string buildVersion = GetRegValue(KEY_INSTALL_PATH, BUILDVERSION);
            
            try
            {
                // A missing BuildDate or Version is null, and concatenating null adds nothing, so
                // the header is still written.
                logger.LogHead(TVSU_BUILD + buildDate + " " + buildVersion);
                ((TvtLogger)logger).CurrentLevel = (Level)Enum.Parse(typeof(Level), LogLevel, false);
            }
            catch (InvalidCastException)
            {
                ((TvtLogger)logger).CurrentLevel = Level.Info;
            }

            // remove old log files that exceeded the log life. 
            // Warning: Please call this function after log instance initialized
            RemoveLogFiles();
        }

        /// <summary>
        /// Created lazily on first access and not guarded by a lock, so the first access should
        /// come from a single thread.
        /// </summary>
        public static TvsuLogger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TvsuLogger();
                }

                return instance;
            }
        }

        /// <summary>
        /// A null or empty name reads as DEF_LOG_NAME, but the stored field is left unchanged.
        /// </summary>
        public static string LogName
        {
            get 
            {
                if (logName == null || logName == "")
                {
                    return DEF_LOG_NAME;
                }
                else
                {
                    return logName;
                }
            }

            set
            {
                logName = value;
            }
        }

        /// <summary>
        /// Parsing ignores case and returns the enum's own spelling, e.g. "warning" gives
        /// "Warning". Null or empty is replaced by the default and stored. A name that does not
        /// parse yields the default without being stored.
        /// </summary>
        public static string LogLevel
        {
            get
            {
                if (logLevel == null || logLevel == "")
                {
                    logLevel = DEF_LOG_LEVEL;
                }

                try
                {
                    return Enum.Parse(typeof(Level), logLevel, true).ToString();
                }
                catch (Exception)
                {
                    return Enum.Parse(typeof(Level), DEF_LOG_LEVEL, false).ToString();
                }
            }

            set
            {
                logLevel = value;
            }
        }
        
        public ILogger Logger
        {
            get
            {
                return logger;
            }
        }

        /// <summary>
        /// Judge whether the log file is expired. If expired, remove it.
        /// </summary>
        private bool isExpired(DateTime creationTime)
        {
            // Example: at noon on the 10th with a three-day life, the cutoff is noon on the 7th,
            // and a file created at or before that moment counts as expired.
            DateTime expiredTime = DateTime.Now.AddDays(logLifeDays * -1);
            return (creationTime.CompareTo(expiredTime) <= 0);
        }

        /// <summary>
        /// Remove the file by given file name
        /// </summary>
        private void removeFile(string logFile)
        {
            try
            {
                File.Delete(logFile);
            }
            catch (Exception e)
            {
                logger.Log(Level.Fine, logFile + " could not be removed", e);
            }
        }

        /// <summary>
        /// Only the first dot splits the name. "a.b.log" becomes "a_&lt;stamp&gt;.b.log". A name
        /// with no dot, or a dot at index 0, gets the stamp and ".log" appended, e.g. ".log"
        /// becomes ".log_&lt;stamp&gt;.log".
        /// </summary>
        private string GetCurrentLogName()
        {
            string logName = GetRegValue(KEY_INSTALL_PATH + DEFAULT_KEY_LOG_NAME, KEY_LOG_NAME);
            if (logName == null)
            {
                logName = DEF_LOG_NAME;
            }

            // eg1: "DateTime.log" 
            // eg2: "DateTime.log_UC_080301120713" 
            // logName.IndexOf(".") eg1=8 eg2=8
            int elementPoint = logName.IndexOf(".");

            // format YYMMDDHHMMSS
            string dateTime = DateTime.Now.ToString("yyMMddHHmmss");

            if (elementPoint > 0)
            {
                logName = logName.Substring(0, elementPoint) + "_" + dateTime + logName.Substring(elementPoint, logName.Length - elementPoint);
            }
            else
            {
                logName = logName + "_" + dateTime + ".log";
            }

            return logName;
        }

        /// <summary>
        /// Remove log files that exceeded log life span.
        /// </summary>
        private void RemoveLogFiles()
        {
            DirectoryInfo logDiretory = new DirectoryInfo(logDir);
            // Every file in the folder is checked, not only files this class wrote, and age is
            // judged by creation time, not last write.
            FileSystemInfo[] logFiles = logDiretory.GetFiles();

            foreach (FileInfo logFile in logFiles)
            {
                if (isExpired(logFile.CreationTime))
                {
                    removeFile(logFile.FullName);
                }
            }
        }

        /// <summary>
        /// Get registery value by given registry path and key
        /// </summary>
        /// <param name="keyPath">The first part path of registry</param>
        /// <param name="keyName">The second part path of registry</param>
        private string GetRegValue(string keyPath, string keyName)
        {
            string regValue = null;
            try
            {
                // A missing key makes OpenSubKey return null, and a missing value makes GetValue
                // return null. Either way the dereference throws NullReferenceException, which is
                // turned into a null result.
                using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    regValue = softwareKey.GetValue(keyName).ToString();
                }
            }
            catch (NullReferenceException)
            {
                return null;
            }

            return regValue;
        }
        
        /// <summary>
        /// Close the log by disposing the logger
        /// </summary>
        public void Close()
        {
            ((TvtLogger)Logger).Dispose();
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Info(string message)
        {
            ((TvtLogger)Logger).Log(Level.Info, message, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Info(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Info, message, inner, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Fine(string message)
        {
            ((TvtLogger)Logger).Log(Level.Fine, message, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Fine(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Fine, message, inner, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Finer(string message)
        {
            ((TvtLogger)Logger).Log(Level.Finer, message, 1);

        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Finer(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Finer, message, inner, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Finest(string message)
        {
            ((TvtLogger)Logger).Log(Level.Finest, message, 1);

        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Finest(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Finest, message, inner, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Warning(string message)
        {
            ((TvtLogger)Logger).Log(Level.Warning, message, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Warning(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Warning, message, inner, 1);
        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Severe(string message)
        {
            ((TvtLogger)Logger).Log(Level.Severe, message, 1);

        }

        /// <summary>
        /// 日志信息
        /// </summary>
        public void Severe(string message, Exception inner)
        {
            ((TvtLogger)Logger).Log(Level.Severe, message, inner, 1);
        }
    }
}
