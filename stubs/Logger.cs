// Stand-in for the outside logger that src/Program.cs imports: each call appends one line to a
// log file beside the running program, named after it with the extension .log.
using System;
using System.IO;
using System.Reflection;

namespace SELDAREX_Logger
{
    public static class CLogger
    {
        private static readonly string LogFile = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".log");

        public static void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public static void Error(Exception e)
        {
            Write("ERROR", e.GetType().Name + ": " + e.Message);
        }

        private static void Write(string level, string message)
        {
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
        }
    }
}
