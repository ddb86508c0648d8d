// Stand-in for the workstation's logger (PelteTor.Logger): a timestamped console line per entry.
using System;

namespace PelteTor.Logger
{
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void Info(string mesg)
        {
            Write("INFO", mesg);
        }
        public static void Warn(string mesg)
        {
            Write("WARN", mesg);
        }
        public static void Error(string mesg)
        {
            Write("ERROR", mesg);
        }
        public static void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }
        private static void Write(string level, string mesg)
        {
            lock (_lock)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, mesg);
            }
        }
    }
}
