using System;
using System.IO;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// The application log: one file a day under &lt;DataDirectory&gt;/logs (the temp folder until
    /// the data folder is known). Callable from any thread; never throws.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        public static void Info(string message) => Write("INFO ", message, null);

        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                var folder = AppHost.DataDirectory == null
                    ? Path.Combine(Path.GetTempPath(), "ElmeRen")
                    : Path.Combine(AppHost.DataDirectory, "logs");
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
                           + (ex == null ? "" : Environment.NewLine + ex) + Environment.NewLine;
                lock (Gate)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "elmeren-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch (Exception)
            {
                // Logging must never take the program down.
            }
        }
    }
}
