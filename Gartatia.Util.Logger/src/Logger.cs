/*
 * Fans each message out to five adapters held in a fixed list, passing it to those whose Enable is
 * true and whose severity passes ConfigLogger.SeveritySet. Log gives a shared instance, and Format
 * builds the timestamped line the adapters write. GetLastFileName picks the file the txt and XML
 * adapters append to, starting a new one once the latest passes 1 MiB.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Collections.Generic;


namespace Gartatia.Util.Logger
{
    public class Logger
    {
        private static Logger _Log;
        private static object logLocker = new object();
        public static Logger Log
        {
            get
            {
                // The singleton is keyed to whichever assembly first reads Log, and is created
                // under a lock, so threads reading it first at once share one Logger.
                lock (logLocker)
                {
                    if (_Log == null) _Log = new Logger(Assembly.GetCallingAssembly());
                }
                return _Log;
            }
        }

        private List<ILogger> _loggers;
        /// <summary>
        /// GetCallingAssembly here gives the assembly of the code that runs new Logger().
        /// </summary>
        public Logger() : this(Assembly.GetCallingAssembly())
        {
        }

        public Logger(Assembly assembly)
        {
            this.AssemblyInfo = new AssemblyInfo(assembly);

            _loggers = new List<ILogger>
            {
                new ConsoleLogAdapter(this.AssemblyInfo),
                new DebugLogAdapter(this.AssemblyInfo),
                new EventLogAdapter(this.AssemblyInfo),
                new XmlLogAdapter(this.AssemblyInfo),
                new TxtLogAdapter(this.AssemblyInfo)
            };
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        /// <summary>
        /// Taken once per adapter, so writes from different threads can interleave between
        /// adapters, but no two threads run the same adapter of this Logger at once.
        /// </summary>
        private object locker = new object();

        public virtual void Write(Severity severity, string message, params object[] parameters)
        {

            foreach (ILogger logger in _loggers)
            {
                lock (locker)
                {
                    if (logger.Enable)
                    {
                        // A severity passes only if all its bits are in the set: with the set at
                        // 12, Warning (4) passes, while Debug (1) gives 0 and is dropped.
                        if ((severity & ConfigLogger.SeveritySet) == severity)
                        {
                            logger.Write(severity, message, parameters);
                        }
                    }
                }
            }
        }
        public virtual void Write(string message, params object[] parameters)
        {
            Write(Severity.Information, message, parameters);
        }
        /// <summary>
        /// Writes a blank line to each enabled adapter; no severity filter applies.
        /// </summary>
        public virtual void Write()
        {
            foreach (ILogger logger in _loggers)
            {
                lock (locker)
                {
                    if (logger.Enable)
                    {
                        logger.Write();
                    }
                }
            }
        }

        internal static string Format(Severity severity, string message, params object[] parameters)
        {
            return string.Format("{0} {1}: {2}", DateTime.Now, severity, Format(message, parameters));
        }

        internal static string Format(string message, params object[] parameters)
        {
            // Without parameters the message is used as is, so braces in it need no escaping.
            return (parameters == null || parameters.Length == 0) ? message : string.Format(message, parameters);
        }

        internal static string GetLastFileName(string path)
        {
            DateTime start = DateTime.MinValue;
            string result = string.Empty;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (string file in Directory.GetFiles(path, string.Format("*.{0}", "TXT")))
            {
                FileInfo fi = new FileInfo(file);
                if (fi.LastWriteTime > start)
                {
                    start = fi.LastWriteTime;
                    result = fi.FullName;
                }
            }
            // Named by the current second, so a name made in the same second as an existing file
            // equals it, and writing appends there.
            string newFileName = string.Format("{0}.{1}", DateTime.Now.ToString("yyyyMMddHHmmss"), "TXT");
            newFileName = Path.Combine(path, newFileName);
            if (result == string.Empty)
            {
                result = newFileName;
            }
            else
            {

                FileInfo fi = new FileInfo(result);
                // A latest file of 1048577 bytes starts a new file; one of exactly 1048576 bytes
                // is still appended to.
                if (fi.Length > 1048576)
                {
                    result = newFileName;
                }
            }
            return result;
        }
    }
}
