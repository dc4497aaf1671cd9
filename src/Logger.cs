using System;
using System.Diagnostics;
using System.IO;

namespace ClientUpdateTool
{
    public static class Logger
    {
        static Logger()
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       "Fabrikam\\MireTo\\VtpUpdate");

            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);

            // A timestamp with seconds resolution in the name gives each run its own file.
            logPath = Path.Combine(logPath, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + " VtpUpdate.log");

            var fileLog = new TextWriterTraceListener(logPath);

            // Removing the Default listener stops trace output from going to the debugger.
            // AutoFlush writes each line to disk immediately.
            Trace.Listeners.Remove("Default");
            Trace.Listeners.Add(fileLog);
            Trace.AutoFlush = true;
        }

        public static void Error(string message, string module)
        {
            WriteLine(message, "E", module);
        }

        /// <summary>
        /// Logs only the exception message, not its type or stack trace.
        /// </summary>
        public static void Error(Exception ex, string module)
        {
            WriteLine(ex.Message, "E", module);
        }

        public static void Warning(string message, string module)
        {
            WriteLine(message, "W", module);
        }

        public static void Info(string message, string module)
        {
            WriteLine(message, "I", module);
        }

        private static void WriteLine(string message, string type, string module)
        {
            Trace.WriteLine(string.Format("[{0}] [{1}] [{2}] {3}", type, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff"), module, message));
        }

    }
}
