/*
 * A trace listener that shows everything written to it as the Text of one control, newest text
 * first. The control is static and shared by all listeners, while each listener has its own
 * buffer, so whichever listener was written to last decides what the control shows.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace Gartatia.Util.Logger
{
    /// <summary>
    /// 跟踪监听
    /// </summary>
    public class ControlTraceListener : TraceListener
    {
        public static Control TraceingControl{get;set;}
        private StringBuilder _sb = null;

        /// <summary>
        /// Keeps a control already assigned; otherwise it uses a new Control that no form contains.
        /// </summary>
        public ControlTraceListener()
        {
            _sb = new StringBuilder();
            if (TraceingControl == null)
            {
                TraceingControl = new Control();
            }
        }

        public ControlTraceListener(Control control)
        {
            TraceingControl = control;
            _sb = new StringBuilder();
        }

        public override void Write(string message)
        {
            if (message != null)
            {
                if (TraceingControl.InvokeRequired)
                {
                    // A line from another thread is handed to the control's own thread.
                    TraceingControl.BeginInvoke(new Action<string>(Write), message);
                    return;
                }
                // Inserting at the front puts new text before old: Write("a") then Write("b")
                // shows "ba".
                _sb.Insert(0,message);

                TraceingControl.Text = _sb.ToString();
                TraceingControl.Refresh();
                // Lets pending window messages run, so the control repaints while the UI thread is
                // busy logging.
                Application.DoEvents();
            }
        }

        public override void WriteLine(string message)
        {
            if (message != null)
            {
                if (TraceingControl.InvokeRequired)
                {
                    TraceingControl.BeginInvoke(new Action<string>(WriteLine), message);
                    return;
                }
                _sb.Insert(0, message + Environment.NewLine);

                TraceingControl.Text = _sb.ToString();
                TraceingControl.Refresh();
                Application.DoEvents();
            }
        }
    }
}
