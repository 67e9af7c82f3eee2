/*
 * Sends each message to System.Diagnostics.Debug, prefixed like the console line with the product
 * name and optional thread id. Debug.WriteLine calls are compiled only when the DEBUG symbol is
 * defined, and Enable follows ConfigLogger.EnableDebugLog.
 */
namespace Gartatia.Util.Logger
{
    class DebugLogAdapter : ILogger
    {
        public DebugLogAdapter(AssemblyInfo assemblyInfo)
        {
            this.AssemblyInfo = assemblyInfo;
            // Every adapter built adds another listener to the process-wide Debug.Listeners, so
            // each new Logger adds one.
            System.Diagnostics.Debug.Listeners.Add(new ControlTraceListener());
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        public void Write(Severity severity, string message, params object[] parameters)
        {
            string msg = "";
            if (ConfigLogger.SeparateLogByThreadId)
            {
                msg = string.Format("{0},ThreadId:{1},{2}", AssemblyInfo.ProductName, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), Logger.Format(severity, message, parameters));
            }
            else
            {
                msg = string.Format("{0},{1}", AssemblyInfo.ProductName, Logger.Format(severity, message, parameters));
            }
            System.Diagnostics.Debug.WriteLine(msg);
        }

        public void Write()
        {
            System.Diagnostics.Debug.WriteLine("");
        }

        public bool Enable
        {
            get
            {
                return ConfigLogger.EnableDebugLog;
            }
        }
    }
}
