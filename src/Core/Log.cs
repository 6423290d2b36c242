/*
 * Info and Error tag each entry and pass it to Write, which holds one lock across this process's
 * threads while it appends. Error records only the exception's type name and message, both of
 * which are blank for a null exception, and line breaks in the text become spaces.
 */
using System;
using System.IO;

namespace ZeroDrag.Core
{
    // One line per entry, with the time, appended to zerodrag.log. Never throws.
    public static class Log
    {
        static readonly object Gate = new object();

        public static void Info(string text) { Write("INFO  " + text); }

        public static void Error(string text, Exception ex) { Write("ERROR " + text + ": " + ex?.GetType().Name + ": " + ex?.Message); }

        static void Write(string line)
        {
            try
            {
                lock (Gate)
                    File.AppendAllText(Path.Combine(Paths.Folder, "zerodrag.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
            }
            catch { }
        }
    }
}
