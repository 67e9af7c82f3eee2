/*
 * Writes each message as a Windows event log entry whose source is the product name, registering
 * that source under a log named after the company on first use. Thread ids go into the entry text,
 * not the source. The parameterless Write does nothing, so blank lines never reach the event log.
 */
using System.Diagnostics;

namespace Gartatia.Util.Logger
{
    class EventLogAdapter : ILogger
    {
        public EventLogAdapter(AssemblyInfo assemblyInfo)
        {
            this.AssemblyInfo = assemblyInfo;
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        public void Write(Severity severity, string message, params object[] parameters)
        {
            string msg = Logger.Format(severity, message, parameters);
            if (ConfigLogger.SeparateLogByThreadId)
            {
                msg = string.Format("ThreadId:{0},{1}", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), msg);
            }
            string source = this.AssemblyInfo.ProductName;
            // Registering a new source needs administrator rights; later writes find it existing
            // and skip this step.
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, AssemblyInfo.CompanyName);
            }
            using (EventLog log = new EventLog())
            {
                log.Source = source;
                log.WriteEntry(msg, ConvertSeverity(severity));
            }
        }

        public void Write()
        {
        }

        public bool Enable
        {
            get
            {
                return ConfigLogger.EnableEventLog;
            }
        }
        private EventLogEntryType ConvertSeverity(Severity severity)
        {
            switch (severity)
            {
                case Severity.Debug:
                    return EventLogEntryType.Information;
                case Severity.Information:
                    return EventLogEntryType.Information;
                case Severity.Warning:
                    return EventLogEntryType.Warning;
                case Severity.Error:
                    return EventLogEntryType.Error;
                // Combined flags such as Warning|Error, value 12, match no case and are written as
                // Information.
                default:
                    return EventLogEntryType.Information;
            }
        }

    }
}
