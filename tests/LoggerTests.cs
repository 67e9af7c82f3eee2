/*
 * Drives the logger the way a caller does and reads back what each output produced: the console,
 * trace listeners and a Windows Forms control, the event log, text files and XML files.
 * ConfigLogger and Logger.Log are static, and Console.Out and Debug.Listeners are global, so the
 * assembly turns off parallel test runs. Each test starts from the constructor's baseline of every
 * output off and every severity on, with its own log folder under the temp path. Each test then
 * enables just the output it checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Gartatia.Util.Logger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartatia.Tests
{
    /// <summary>
    /// Each Logger job through Logger as a caller uses it, reading back what each output wrote.
    /// </summary>
    public class LoggerTests
    {
        /// <summary>
        /// The product name taken from the test assembly's attributes, as L9 checks. It names the
        /// log folder, the event source and the first field of each line.
        /// </summary>
        private const string Product = "Gartatia.Util.Tests";
        /// <summary>
        /// Built from the test assembly, so its product name is the one in Product.
        /// </summary>
        private readonly Logger _logger = new Logger(typeof(LoggerTests).Assembly);
        /// <summary>
        /// A fresh folder for each test, so file lookups with Single() never find another test's
        /// files.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "GartatiaLoggerTests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every output off, every severity on, a log folder of the test's own.
        /// </summary>
        public LoggerTests()
        {
            ConfigLogger.EnableConsoleLog = false;
            ConfigLogger.EnableDebugLog = false;
            ConfigLogger.EnableEventLog = false;
            ConfigLogger.EnableTxtLog = false;
            ConfigLogger.EnableXmlLog = false;
            ConfigLogger.SeparateLogByThreadId = false;
            ConfigLogger.SeveritySet = Severity.Debug | Severity.Information | Severity.Warning | Severity.Error;
            ConfigLogger.LogPath = _logPath;
        }

        /// <summary>
        /// Captures what write prints to the console. The real Console.Out is restored in finally,
        /// even if write throws, so later tests and the runner keep the console.
        /// </summary>
        private string Console(Action write)
        {
            TextWriter original = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                write();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void L1_WriteReachesEveryEnabledOutputWhenTheSeverityPassesTheMask()
        {
            ConfigLogger.EnableConsoleLog = true;
            ConfigLogger.EnableTxtLog = true;
            // Parsing "Warning, Error" gives the two flags combined, so Information and Debug are
            // masked out.
            ConfigLogger.SeveritySet = (Severity)Enum.Parse(typeof(Severity), "Warning, Error");

            string output = Console(() =>
            {
                Logger.Log.Write(Severity.Warning, "disk {0} full", "C");
                Logger.Log.Write("plain {0}", "information");
                Logger.Log.Write(Severity.Debug, "debug");
                // With no arguments, Write is expected to print a blank line, even though the
                // other two writes are dropped by the mask.
                Logger.Log.Write();
            });

            Assert.Same(Logger.Log, Logger.Log);
            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // "Warning line, newline, newline" splits into three parts: the warning, the blank
            // line from Write(), and the empty tail after the last newline.
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("Warning: disk C full", lines[0]);
            Assert.Equal(string.Empty, lines[1]);
            string text = File.ReadAllText(Directory.GetFiles(Path.Combine(_logPath, Product), "*.TXT").Single());
            Assert.Contains("Warning: disk C full", text);
            Assert.DoesNotContain("information", text);
            // XML output is off, so the fragment folder must not be created.
            Assert.False(Directory.Exists(Path.Combine(_logPath, Product, "XmlFlagment")));
        }

        [Fact]
        public void L2_ConsoleLinesStartWithTheProductAndTheThreadWhenSeparated()
        {
            ConfigLogger.EnableConsoleLog = true;

            string plain = Console(() => _logger.Write(Severity.Error, "failed"));
            ConfigLogger.SeparateLogByThreadId = true;
            string separated = Console(() => _logger.Write(Severity.Error, "failed"));

            // The line holds the product, a comma-free field and the severity, with one trailing
            // newline. The thread-separated form puts "ThreadId:" and the managed thread id
            // between product and that field.
            Assert.Matches("^" + Product + @",[^,]+ Error: failed\r?\n$", plain);
            Assert.Matches("^" + Product + ",ThreadId:" + Thread.CurrentThread.ManagedThreadId + @",[^,]+ Error: failed\r?\n$", separated);
        }

        [Fact]
        public void L3_DebugLinesGoToEveryListenerAndNewestFirstIntoTheControl()
        {
            ConfigLogger.EnableDebugLog = true;
            TextBox textBox = new TextBox { Multiline = true };
            // The text box is never created here, so it has no handle, and lines still have to
            // reach it.
            ControlTraceListener.TraceingControl = textBox;
            StringWriter other = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(other);
            Debug.Listeners.Add(listener);

            try
            {
                _logger.Write(Severity.Information, "first");
                _logger.Write(Severity.Information, "second");
            }
            finally
            {
                // Debug.Listeners is global, so the extra listener is removed even if a write
                // throws.
                Debug.Listeners.Remove(listener);
            }

            string[] lines = textBox.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // The newest line comes first in the control, so "second" precedes "first".
            Assert.Matches("^" + Product + ",.* Information: second$", lines[0]);
            Assert.EndsWith("Information: first", lines[1]);
            Assert.Contains("Information: first", other.ToString());
        }

        [Fact]
        public void L3_ALineFromAWorkerThreadIsShownOnTheControlsOwnThread()
        {
            ConfigLogger.EnableDebugLog = true;
            TextBox textBox = new TextBox { Multiline = true };
            // Creating the handle ties the control to this thread, so a write from another thread
            // has to be marshalled onto it.
            textBox.CreateControl();
            ControlTraceListener.TraceingControl = textBox;
            int shownOn = 0;
            textBox.TextChanged += delegate { shownOn = Thread.CurrentThread.ManagedThreadId; };

            Thread worker = new Thread(() => _logger.Write(Severity.Information, "from a worker"));
            worker.Start();
            worker.Join();
            // Pumps messages for about one second, up to 100 rounds of 10 ms, until TextChanged
            // has run. Managed thread ids are positive, so 0 means not yet shown.
            for (int i = 0; i < 100 && shownOn == 0; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, shownOn);
            Assert.Contains("Information: from a worker", textBox.Text);
        }

        [Fact]
        public void L4_EventLogEntriesStandUnderTheProductInTheCompanyLog()
        {
            ConfigLogger.EnableEventLog = true;
            string message = "event " + Guid.NewGuid();

            _logger.Write(Severity.Warning, message);
            _logger.Write(Severity.Debug, message);

            // Filtering on the message's random GUID picks out only this test's two entries,
            // oldest first.
            EventLogEntry[] entries = new EventLog("Gartatia").Entries.Cast<EventLogEntry>().Where(e => e.Message.EndsWith(message)).ToArray();
            Assert.Equal(2, entries.Length);
            Assert.All(entries, e => Assert.Equal(Product, e.Source));
            Assert.Equal(EventLogEntryType.Warning, entries[0].EntryType);
            // Debug has no event log type of its own and is expected to be written as Information.
            Assert.Equal(EventLogEntryType.Information, entries[1].EntryType);
        }

        [Fact]
        public void L5_TextGoesToTheNewestFileUntilItPassesOneMegabyte()
        {
            ConfigLogger.EnableTxtLog = true;
            string folder = Path.Combine(_logPath, Product);
            Directory.CreateDirectory(folder);
            string full = Path.Combine(folder, "20000101000000.TXT");
            // 1048577 bytes is one byte over 1 MiB, so this file counts as full.
            File.WriteAllText(full, new string('x', 1048577));
            string small = Path.Combine(folder, "20000101000001.TXT");
            File.WriteAllText(small, "old" + Environment.NewLine);
            // The file with the latest write time is treated as current, whatever its name. Here
            // the small file is newer, so "appended" goes to it.
            File.SetLastWriteTime(full, DateTime.Now.AddMinutes(-2));
            File.SetLastWriteTime(small, DateTime.Now.AddMinutes(-1));

            _logger.Write(Severity.Error, "appended");
            // Moving the full file's write time a minute ahead makes it the newest. Being over the
            // limit, it must cause a new file for "rolled over".
            File.SetLastWriteTime(full, DateTime.Now.AddMinutes(1));
            _logger.Write(Severity.Error, "rolled over");

            Assert.EndsWith("Error: appended" + Environment.NewLine, File.ReadAllText(small));
            // The rollover file is the only one that was neither full nor small.
            string newest = Directory.GetFiles(folder, "*.TXT").Except(new[] { full, small }).Single();
            Assert.EndsWith("Error: rolled over" + Environment.NewLine, File.ReadAllText(newest));
        }

        [Fact]
        public void L5_TextGoesToAFolderPerThreadWhenSeparated()
        {
            ConfigLogger.EnableTxtLog = true;
            // With separation on, text files go into a subfolder named after the managed thread
            // id.
            ConfigLogger.SeparateLogByThreadId = true;

            _logger.Write(Severity.Error, "threaded");

            string folder = Path.Combine(_logPath, Product, Thread.CurrentThread.ManagedThreadId.ToString());
            Assert.Contains("threaded", File.ReadAllText(Directory.GetFiles(folder, "*.TXT").Single()));
        }

        [Fact]
        public void L6_TheXmlWrapperParsesToEveryEntry()
        {
            ConfigLogger.EnableXmlLog = true;

            // The markup characters, the format argument and the non-ASCII text in the next line
            // must survive the round trip as plain text.
            _logger.Write(Severity.Warning, "first <entry> & {0}", 1);
            _logger.Write(Severity.Error, "second, naïve café");

            string wrapper = Directory.GetFiles(Path.Combine(_logPath, Product), "*.XML").Single();
            // Each XML wrapper has a fragment file with the same base name under the XmlFlagment
            // folder.
            Assert.True(File.Exists(Path.Combine(_logPath, Product, "XmlFlagment", Path.GetFileNameWithoutExtension(wrapper) + ".TXT")));
            XmlDocument document = new XmlDocument();
            // DTD processing and a URL resolver let a DTD in the wrapper, and any file it refers
            // to, be processed while loading.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = new XmlUrlResolver() };
            using (XmlReader reader = XmlReader.Create(wrapper, settings))
            {
                document.Load(reader);
            }
            XmlNodeList logs = document.SelectNodes("/Logs/Log");
            Assert.Equal(2, logs.Count);
            Assert.Equal("Warning", logs[0]["Severity"].InnerText);
            Assert.Equal("first <entry> & 1", logs[0]["Message"].InnerText);
            Assert.Equal("second, naïve café", logs[1]["Message"].InnerText);
            // The Time element must parse as a date within a minute of now.
            Assert.True(DateTime.Now - DateTime.Parse(logs[1]["Time"].InnerText) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void L7_SettingsAreReadFromAppSettingsOnceAndSettersOverrideThem()
        {
            // Clearing every private static field drops ConfigLogger's cached values, so the
            // getters below read appSettings again. The constructor of the next test sets them
            // back.
            foreach (FieldInfo field in typeof(ConfigLogger).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                field.SetValue(null, null);
            }

            Assert.True(ConfigLogger.EnableConsoleLog);
            Assert.False(ConfigLogger.EnableDebugLog);
            Assert.True(ConfigLogger.EnableEventLog);
            Assert.True(ConfigLogger.EnableTxtLog);
            Assert.False(ConfigLogger.EnableXmlLog);
            Assert.False(ConfigLogger.SeparateLogByThreadId);
            Assert.Equal(Severity.Warning | Severity.Error, ConfigLogger.SeveritySet);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"), ConfigLogger.LogPath);

            // A setter wins over the value read from configuration.
            ConfigLogger.EnableXmlLog = true;
            ConfigLogger.LogPath = _logPath;
            Assert.True(ConfigLogger.EnableXmlLog);
            Assert.Equal(_logPath, ConfigLogger.LogPath);
        }

        [Fact]
        public void L8_TheConfigurationSectionIsReadAndSeveritySetKeepsTheMask()
        {
            Configuration configuration = Configuration.Instance;

            Assert.Equal("TestLog", configuration.LogPath);
            Assert.Equal(Severity.Warning | Severity.Error, configuration.SeveritySet);
            Assert.True(configuration.EnableConsoleLog);
            Assert.True(configuration.EnableTxtLog);
            Assert.False(configuration.EnableXmlLog);

            configuration.SeveritySet = Severity.Debug | Severity.Error;
            Assert.Equal(Severity.Debug | Severity.Error, configuration.SeveritySet);
            // Configuration.Instance is shared, so the mask is put back for any later reader.
            configuration.SeveritySet = Severity.Warning | Severity.Error;
        }

        [Fact]
        public void L9_AssemblyInfoGivesTheAssemblyAttributes()
        {
            AssemblyInfo info = new AssemblyInfo(typeof(LoggerTests).Assembly);

            Assert.Equal(Product, info.ProductName);
            Assert.Equal("Gartatia", info.CompanyName);
            Assert.Equal("1.2.3.0", info.AssemblyVersion);
            Assert.Equal("1.2.3.4", info.AssemblyFileVersion);
        }
    }
}
