/*
 * Appends log text to LogTextBox on its Dispatcher, so any thread may log; while no box is set,
 * messages are dropped.
 */
using System;
using System.Windows.Controls;

namespace G70xTool
{
    /// <summary>
    /// The window's log; G70xSystem.Util.LogHandler writes here from worker threads too
    /// </summary>
    public static class Util
    {
        public static TextBox? LogTextBox { get; set; }

        public static void WriteLog(string msg)
        {
            // Read once, so the queued append uses the same box even if LogTextBox changes first.
            var box = LogTextBox;
            box?.Dispatcher.InvokeAsync(() =>
            {
                box.AppendText(msg);
                box.ScrollToEnd();
            });
        }

        public static void WriteLogLine(string msg)
        {
            WriteLog(msg + Environment.NewLine);
        }

        public static string CleanString(string str)
        {
            return G70xSystem.Util.CleanString(str);
        }
    }
}
