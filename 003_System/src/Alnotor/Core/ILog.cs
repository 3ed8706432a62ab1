/*
 * Contract for writing a log entry made of a header and an optional exception.
 */
using System;

namespace Alnotor.Core
{
    /// <summary>
    /// Журнал приложения
    /// </summary>
    public interface ILog
    {
        void Write(string header);

        void Write(string header, Exception exception);
    }
}
