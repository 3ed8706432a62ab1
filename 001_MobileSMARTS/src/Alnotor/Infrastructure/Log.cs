/*
 * Keeps a process-wide text log. Initialize sets one or two target files, a console echo and an
 * on/off switch, and each Write builds a timestamped line and appends it to every target under one
 * lock. The switch starts off, so lines written before Initialize or after Shutdown are dropped. A
 * failed append to one file is swallowed and does not stop the other.
 */
using System;
using System.IO;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Журнал сервера: строки со временем в файле журнала (и во втором файле, если он задан).
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Guards configuration and writing alike, so concurrent lines reach the files one at a
        /// time and always with one consistent set of targets.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _enabled;
        private static bool _writeToConsole;

        public static string FilePath { get; private set; }

        public static string SecondFilePath { get; private set; }

        /// <summary>
        /// Задаёт файлы журнала. levels "None" выключает журнал.
        /// </summary>
        public static void Initialize(string filePath, bool clearFile, string levels, bool writeToConsole, string secondFilePath = null)
        {
            lock (_lock)
            {
                FilePath = filePath;
                SecondFilePath = secondFilePath;
                _writeToConsole = writeToConsole;
                // Any value other than "None", compared without case and null included, enables
                // logging; no finer level filtering is done.
                _enabled = !"None".Equals(levels, StringComparison.OrdinalIgnoreCase);
                foreach (var path in new[] { filePath, secondFilePath })
                {
                    if (string.IsNullOrEmpty(path))
                        continue;
                    // GetFullPath comes first so that a bare file name still yields a directory to
                    // create.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    // Truncates an existing file, or creates an empty one, before any line is
                    // written.
                    if (clearFile)
                        File.WriteAllText(path, "");
                }
            }
        }

        public static void Write(string message)
        {
            Write(message, null);
        }

        public static void Write(Exception exception)
        {
            // The message becomes the line text and the full exception follows; a null exception
            // writes a line with only the timestamp.
            Write(exception?.Message, exception);
        }

        public static void Write(string message, Exception exception)
        {
            // Built outside the lock, so the timestamp records when Write was called rather than
            // when the lock was obtained.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
            // ToString puts type, message and stack trace on the lines after the message.
            if (exception != null)
                line += exception + Environment.NewLine;
            lock (_lock)
            {
                if (!_enabled)
                    return;
                if (_writeToConsole)
                    Console.Write(line);
                foreach (var path in new[] { FilePath, SecondFilePath })
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(path))
                            File.AppendAllText(path, line);
                    }
                    catch
                    {
                        // журнал не должен останавливать сервер
                    }
                }
            }
        }

        /// <summary>
        /// Завершает запись журнала до следующего Initialize.
        /// </summary>
        public static void Shutdown()
        {
            // Only clears the switch; the file paths stay, and a new Initialize is needed to
            // resume writing.
            lock (_lock)
                _enabled = false;
        }
    }
}
