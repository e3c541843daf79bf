/*
 * Error adds one line per call, with the local time to the second and then the message, and the
 * lock makes concurrent callers append one at a time.
 */
using System;
using System.IO;
namespace HouseClient
{
    /// <summary>
    /// Appends dated entries to error.log beside the program.
    /// </summary>
    public static class LogManager
    {
        static readonly object sync = new object();

        public static void Error(string message)
        {
            lock (sync)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
