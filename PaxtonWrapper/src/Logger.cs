using System;
using System.IO;

namespace Jalsavex.Paxton.PaxtonWrapper
{
    /// <summary>
    /// Appends each line, with its time and level, to PaxtonWrapper.log in the program's folder.
    /// The timers log from pool threads, so writes are serialised, and a failed write is dropped
    /// rather than thrown into the caller.
    /// </summary>
    public static class Logger
    {
        private static readonly object d_lock = new object();
        private static readonly string d_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PaxtonWrapper.log");

        public static void Log(string message)
        {
            Log(LogLevel.Info, message);
        }

        public static void Log(LogLevel level, string message)
        {
            lock (d_lock)
            {
                try
                {
                    File.AppendAllText(d_file, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
