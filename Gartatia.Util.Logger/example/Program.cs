using System;
using System.Linq;
using System.Windows.Forms;

namespace Gartatia.Util.Logger.Example
{
    /// <summary>
    /// Logs the message given on the command line (severity, message, format arguments) to every
    /// output, the debug trace into the window's text box; the window closes after ten seconds.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: LoggerExample.exe Debug|Information|Warning|Error message [argument ...]");
                return;
            }

            Form form = new Form { Text = "Gartatia.Util.Logger example", Width = 640, Height = 240 };
            TextBox textBox = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            form.Controls.Add(textBox);
            ControlTraceListener.TraceingControl = textBox;
            Timer timer = new Timer { Interval = 10000 };
            timer.Tick += delegate { form.Close(); };

            form.Shown += delegate
            {
                Severity severity = (Severity)Enum.Parse(typeof(Severity), args[0]);
                Logger.Log.Write(severity, args[1], args.Skip(2).ToArray<object>());
                Console.WriteLine("Log folder: {0}", ConfigLogger.LogPath);
                timer.Start();
            };
            Application.Run(form);
        }
    }
}
