/*
 * Logging helpers and reply text helpers. Log text goes to the replaceable LogHandler, which
 * writes to the console by default. CleanString and GetLines turn a raw reply into lines:
 * "A\r\nB\r\n" cleans to "A\rB\r" and splits to ["A", "B"].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace G70xSystem
{
    public delegate void TextMessage(string msg);
    public static class Util
    {

        /// <summary>
        /// Setting this to null silences all logging, because both writers invoke it through a null
        /// check.
        /// </summary>
        public static TextMessage? LogHandler { get; set; } = innerLogHandler;

        static void innerLogHandler(string msg)
        {
            Console.WriteLine(msg);
        }
        public static void WriteLog(string msg)
        {
            LogHandler?.Invoke(msg);
        }
        public static void WriteLogLine(string msg)
        {
            LogHandler?.Invoke(msg + Environment.NewLine);
        }

        public static string CleanString(string str)
        {
            StringBuilder builder = new StringBuilder();
            // Splitting on both CR and LF leaves an empty piece between them, and the length check
            // drops it; every kept line, with GRAY changed to GREY, ends with a single CR.
            string[] l = str.Split(['\r', '\n']);
            foreach (var line in l)
            {
                if (line.Length > 0)
                {
                    string clean = line.Replace("GRAY", "GREY");
                    builder.Append(clean);
                    builder.Append('\r');
                }
            }
            return builder.ToString();
        }

        public static string[] GetLines(string str)
        {
            List<string> l = new List<string>(str.Split('\r'));

            // Only one trailing empty entry is removed, the one left by CleanString's final CR.
            if (l.Count > 0 && l.Last().Length == 0)
            {
                l.Remove(l.Last());
            }

            return l.ToArray();
        }
    }
}
