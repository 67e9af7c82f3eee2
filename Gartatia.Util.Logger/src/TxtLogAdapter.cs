/*
 * Appends each formatted message as a line to a text file under LogPath. The file sits in a
 * product-name folder and, when SeparateLogByThreadId is on, in a subfolder per managed thread id.
 * Logger.GetLastFileName picks the newest .TXT file there or a new timestamped one, so each folder
 * rolls over on its own. The parameterless Write appends an empty line.
 */
using System.Linq;
using System.IO;

namespace Gartatia.Util.Logger
{
    class TxtLogAdapter : ILogger
    {
        public TxtLogAdapter(AssemblyInfo assemblyInfo)
        {
            this.AssemblyInfo = assemblyInfo;
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        public void Write(Severity severity, string message, params object[] parameters)
        {
            Write(Logger.Format(severity, message, parameters));
        }

        public void Write()
        {
            Write(string.Empty);
        }

        private void Write(string content)
        {
            string logpath = ConfigLogger.LogPath;
            // Without a product name the file goes straight into LogPath, with no thread
            // subfolder.
            if (this.AssemblyInfo != null && !string.IsNullOrEmpty(this.AssemblyInfo.ProductName))
            {
                logpath = Path.Combine(ConfigLogger.LogPath, this.AssemblyInfo.ProductName);

                if (ConfigLogger.SeparateLogByThreadId)
                {
                    logpath = Path.Combine(logpath, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                }
            }
            string fileName = Logger.GetLastFileName(logpath);
            WriteTxt(fileName, content);
        }

        public bool Enable
        {
            get
            {
                return ConfigLogger.EnableTxtLog;
            }
        }

        private bool WriteTxt(string fileName, string content)
        {

            System.Threading.Mutex ms = new System.Threading.Mutex();
            try
            {
                ms.WaitOne();
                // Append creates the file if it is missing, and FileShare.Write lets other writers
                // open it at the same time.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Write, 8192, FileOptions.Asynchronous))
                {
                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        writer.WriteLine(content);
                        writer.Flush();
                    }
                }
            }
            catch (IOException ioe)
            {
                // IOExceptions are sent to Debug output, and the method still returns true.
                System.Diagnostics.Debug.WriteLine(ioe.ToString());
            }
            finally
            {
                ms.ReleaseMutex();
                ms.Dispose();
            }
            return true;
        }
    }
}
