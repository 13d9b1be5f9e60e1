using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace torsaFen.GDCommon
{
    public static class MessageColorManager
    {
        /// <summary>
        /// Appends "time source: text" to the RichTextBox named target in the main view, from any thread.
        /// </summary>
        public static void AddMessage(string text, string source, string level, string target)
        {
            MainView view = MainView.GetInstance();
            var box = (RichTextBox)view.Controls.Find(target, true)[0];
            view.BeginInvoke((Action)(() =>
            {
                box.SelectionStart = box.TextLength;
                box.SelectionColor = level == "Warning" ? Color.DarkOrange : box.ForeColor;
                box.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + source + ": " + text + Environment.NewLine);
            }));
        }
    }

    public static class ControlPropertyHelper
    {
        /// <summary>
        /// Sets the named property on the control's own thread.
        /// </summary>
        public static void SetControlPropertyThreadSafe(Control control, string property, object value)
        {
            if (control.InvokeRequired)
                control.BeginInvoke((Action)(() => SetControlPropertyThreadSafe(control, property, value)));
            else
                control.GetType().GetProperty(property).SetValue(control, value);
        }
    }

    /// <summary>
    /// Timed lines in torsaFen.log in the user data folder.
    /// </summary>
    public class Logger
    {
        public void Info(string text)
        {
            write("INFO", text);
        }

        public void Warning(string text)
        {
            write("WARNING", text);
        }

        public void Error(string text, Exception ex)
        {
            write("ERROR", text + ex);
        }

        private void write(string level, string text)
        {
            lock (this)
                File.AppendAllText(Path.Combine(Utilities.Settings.GetUserDataDirectory(), "torsaFen.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine);
        }
    }
}
