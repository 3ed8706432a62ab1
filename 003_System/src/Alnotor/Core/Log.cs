/*
 * Appends timestamped lines to one text file, with the exception's text added when one is given,
 * and writes from different threads go through one shared lock.
 */
using System;
using System.IO;

namespace Alnotor.Core
{
    /// <summary>
    /// Журнал в файле: строка со временем и исключение
    /// </summary>
    public class Log : ILog
    {
        readonly string _path;
        readonly object _lock = new object();

        public Log(string path)
        {
            _path = path;
        }

        public void Write(string header)
        {
            Write(header, null);
        }

        public void Write(string header, Exception exception)
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {header}{Environment.NewLine}";
            if (exception != null)
                text += exception + Environment.NewLine;
            // The lock covers only callers of this instance, so two Log objects on the same path
            // are not serialized against each other.
            lock (_lock)
                File.AppendAllText(_path, text);
        }
    }
}
