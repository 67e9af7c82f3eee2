/*
 * Holds the logger's switches as static properties. Each property is read from appSettings on its
 * first get and cached in a nullable or string backing field. A setter replaces the cached value
 * for the rest of the process, and the config file is not read again for that key. Logger and each
 * adapter read these properties on every write, so a value set in code takes effect on the next
 * message.
 */
using System;
using System.Configuration;
using System.IO;


namespace Gartatia.Util.Logger
{
    public class ConfigLogger
    {

        /// <summary>
        /// Null until the first get. Convert.ToBoolean turns a missing key into false and accepts
        /// only true or false text, in any letter case.
        /// </summary>
        private static bool? _enableConsoleLog = null;
        public static bool EnableConsoleLog
        {
            get
            {
                if (!_enableConsoleLog.HasValue) _enableConsoleLog = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableConsoleLog"]);
                return _enableConsoleLog.Value;
            }
            set
            {
                _enableConsoleLog = value;
            }
        }

        /// <summary>
        /// Same read-once pattern for the key EnableDebugLog, which DebugLogAdapter.Enable returns.
        /// </summary>
        private static bool? _enableDebugLog = null;
        public static bool EnableDebugLog
        {
            get
            {
                if (!_enableDebugLog.HasValue) _enableDebugLog = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableDebugLog"]);
                return _enableDebugLog.Value;
            }
            set
            {
                _enableDebugLog = value;
            }
        }

        private static bool? _enableEventLog = null;
        public static bool EnableEventLog
        {
            get
            {
                if (!_enableEventLog.HasValue) _enableEventLog = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableEventLog"]);
                return _enableEventLog.Value;
            }
            set
            {
                _enableEventLog = value;
            }
        }

        private static bool? _enableTxtLog = null;
        public static bool EnableTxtLog
        {
            get
            {
                if (!_enableTxtLog.HasValue) _enableTxtLog = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableTxtLog"]);
                return _enableTxtLog.Value;
            }
            set
            {
                _enableTxtLog = value;
            }
        }

        private static bool? _enableXmlLog = null;
        public static bool EnableXmlLog
        {
            get
            {
                if (!_enableXmlLog.HasValue) _enableXmlLog = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableXmlLog"]);
                return _enableXmlLog.Value;
            }
            set
            {
                _enableXmlLog = value;
            }
        }

        private static string _logPath = null;
        public static string LogPath
        {
            get
            {
                // An empty value counts as unset. Setting LogPath to null or empty makes the next
                // get read the key again and, failing that, use a Log folder under the application
                // base directory.
                if (string.IsNullOrEmpty(_logPath)) _logPath = ConfigurationManager.AppSettings["LogPath"];
                if (string.IsNullOrEmpty(_logPath)) _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"); 
                return _logPath;
            }
            set
            {
                _logPath = value;
            }
        }

        private static Severity? _SeveritySet = null;
        public static Severity SeveritySet
        {
            get
            {
                // Enum.Parse takes a name, a number or a comma list, so "Warning, Error" gives 12,
                // the set Logger.Write tests each severity against.
                if (!_SeveritySet.HasValue) _SeveritySet = (Severity)Enum.Parse(typeof(Severity), ConfigurationManager.AppSettings["Severity"]);
                return _SeveritySet.Value;
            }
            set
            {
                _SeveritySet = value;
            }
        }

        private static bool? _separateLogByThreadId = null;
        public static bool SeparateLogByThreadId
        {
            get
            {
                if (!_separateLogByThreadId.HasValue) _separateLogByThreadId = Convert.ToBoolean(ConfigurationManager.AppSettings["SeparateLogByThreadId"]);
                return _separateLogByThreadId.Value;
            }
            set
            {
                _separateLogByThreadId = value;
            }
        }


    }
}
