// Stand-in for the device maker's BRLog logging library, which no registry serves:
// only the two members that ZenreNia calls.
using System;
using System.IO;

namespace BRLog
{
    public static class Log
    {
        private static readonly object sync = new object();

        /// <summary>
        /// Appends a timestamped line to BRLog.log in the temporary folder.
        /// </summary>
        public static void Write(string text)
        {
            lock (sync)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "BRLog.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }
    }

    public class MyException : Exception
    {
        public MyException(string message) : base(message)
        {
        }
    }
}
