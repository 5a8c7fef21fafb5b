/*
 * Appends timestamped lines to one text file. By default the file sits next to the executable, and
 * Init can redirect it.
 */
using System;
using System.IO;

namespace EfacturaDownloadJob
{
    /// <summary>
    /// Logger simplu: scrie în fișier.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Every append happens under this lock, so concurrent callers do not interleave lines.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "efactura_job_log.txt");

        public static void Init(string path)
        {
            // A null or blank path is ignored, and the current path is kept.
            if (!string.IsNullOrWhiteSpace(path))
                _logPath = path;
        }

        public static void Log(string message)
        {
            // The directory is created on demand. Any I/O error is discarded, so logging never
            // throws into callers.
            try
            {
                lock (_lock)
                {
                    string dir = Path.GetDirectoryName(_logPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    File.AppendAllText(
                        _logPath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // skip silent
            }
        }
    }
}
