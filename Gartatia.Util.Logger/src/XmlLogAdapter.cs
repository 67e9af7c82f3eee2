/*
 * Keeps an XML log as two files per rollover. A fragment file of bare Log elements sits under an
 * XmlFlagment folder, and a wrapper .XML file sits beside that folder, its DOCTYPE declaring an
 * external entity that points at the fragment. A parser that resolves the entity reads every
 * fragment entry as a child of the Logs root, so entries can be appended without rewriting a
 * closing tag. Write runs under a per-instance lock, creates the wrapper once and then appends one
 * entry; the parameterless Write does nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace Gartatia.Util.Logger
{
    class XmlLogAdapter : ILogger
    {
        public XmlLogAdapter(AssemblyInfo assemblyInfo)
        {
            this.AssemblyInfo = assemblyInfo;
        }

        protected AssemblyInfo AssemblyInfo { get; set; }

        private object locker = new object();
        public void Write(Severity severity, string message, params object[] parameters)
        {
            lock (locker)
            {
                string logpath = ConfigLogger.LogPath;
                if (this.AssemblyInfo != null && !string.IsNullOrEmpty(this.AssemblyInfo.ProductName))
                {
                    logpath = Path.Combine(ConfigLogger.LogPath, this.AssemblyInfo.ProductName);

                    if (ConfigLogger.SeparateLogByThreadId)
                    {
                        logpath = Path.Combine(logpath, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                    }
                }
                // The fragment gets a timestamped .TXT name from GetLastFileName, such as
                // XmlFlagment\stamp.TXT, and the wrapper reuses its stem as stamp.XML, so a
                // fragment rollover also starts a new wrapper.
                string fileName = Logger.GetLastFileName(Path.Combine(logpath, "XmlFlagment"));
                string xmlPath = Path.Combine(logpath,
                Path.GetFileNameWithoutExtension(fileName) + ".XML");
                WriteXml(fileName, xmlPath);
                // Only the message text is formatted here; time and severity go into their own
                // elements.
                AppendXmlFragment(fileName, severity, Logger.Format(message, parameters));
            }
        }

        public void Write()
        {
        }

        public bool Enable
        {
            get
            {
                return ConfigLogger.EnableXmlLog;
            }
        }

        private void WriteXml(string txtPath, string xmlPath)
        {
            if (!File.Exists(xmlPath))
            {
                System.Threading.Mutex ms = new System.Threading.Mutex();
                try
                {
                    ms.WaitOne();
                    using (FileStream fileStream = new FileStream(xmlPath, FileMode.Create, FileAccess.Write, FileShare.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            using (XmlTextWriter xmlWriter = new XmlTextWriter(writer))
                            {
                                xmlWriter.WriteProcessingInstruction("xml", "version='1.0' encoding='utf-8'");
                                // The entity path is relative and resolves against the wrapper's
                                // folder, which holds XmlFlagment.
                                xmlWriter.WriteDocType("LogFile", null, null,
                                    string.Format("<!ENTITY logs SYSTEM '{0}'>", Path.Combine("XmlFlagment", Path.GetFileName(txtPath))));
                                xmlWriter.WriteStartElement("Logs");
                                // WriteRaw keeps the entity reference intact, where WriteValue or
                                // WriteString would escape the ampersand.
                                xmlWriter.WriteRaw("&logs;");
                                xmlWriter.WriteFullEndElement();
                                xmlWriter.Flush();
                            }
                        }
                    }
                }
                catch
                {
                    // Failures creating the wrapper reach the caller of Logger.Write, unlike
                    // IOExceptions on the fragment, which are only sent to Debug output.
                    throw;
                }
                finally
                {
                    ms.ReleaseMutex();
                    ms.Dispose();
                }
            }
        }

        private bool AppendXmlFragment(string fileName, Severity severity, string content)
        {
            System.Threading.Mutex ms = new System.Threading.Mutex();
            try
            {
                ms.WaitOne();
                using (FileStream fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Write))
                {
                    // UTF-8, as the wrapper declares, whatever the system's code page.
                    using (XmlTextWriter writer = new XmlTextWriter(fileStream, Encoding.UTF8))
                    {
                        // No XML declaration or root is written, since the fragment is included
                        // into the wrapper.
                        writer.WriteStartElement("Log");
                        writer.WriteStartElement("Time");
                        writer.WriteValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("Severity");
                        // A combined value prints as its names, such as "Warning, Error".
                        writer.WriteValue(severity.ToString());
                        writer.WriteEndElement();
                        writer.WriteStartElement("Message");
                        // WriteValue escapes markup characters, so a message containing < or &
                        // cannot break the fragment.
                        writer.WriteValue(content);
                        writer.WriteFullEndElement();
                        writer.Flush();
                        writer.Close();
                        fileStream.Close();
                    }
                }
            }
            catch (IOException ioe)
            {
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
