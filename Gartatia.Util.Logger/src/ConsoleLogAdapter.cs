/*
 * Writes each message as one console line, prefixed with the product name and, when
 * SeparateLogByThreadId is on, the managed thread id, for example "App,ThreadId:5,<time> Warning:
 * disk low". Enable follows ConfigLogger.EnableConsoleLog, and the parameterless Write prints an
 * empty line.
 */
using System;

namespace Gartatia.Util.Logger
{
    class ConsoleLogAdapter : ILogger
    {
        public ConsoleLogAdapter(AssemblyInfo assemblyInfo)
        {
            this.AssemblyInfo = assemblyInfo;
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        public void Write(Severity severity, string message, params object[] parameters)
        {
            string msg = Logger.Format(severity, message, parameters);
            if (ConfigLogger.SeparateLogByThreadId)
            {
                msg = string.Format("{0},ThreadId:{1},{2}", AssemblyInfo.ProductName, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), msg);
            }
            else
            {
                msg = string.Format("{0},{1}", AssemblyInfo.ProductName, msg);
            }
            Console.WriteLine(msg);
        }

        public void Write()
        {
            Console.WriteLine();
        }

        public bool Enable
        {
            get
            {
                return ConfigLogger.EnableConsoleLog;
            }
        }
    }
}
