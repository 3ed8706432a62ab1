/*
 * A base class for the statistics tests; xUnit creates a new test class instance for each test, so
 * each test gets its own database path in the temp folder, deleted in Dispose. Row reads stored
 * rows back through a separate connection. FreePort and ListenOnce give loopback endpoints, and
 * TimeoutAfter bounds waits on the listener's task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;

namespace Backend.Tests.Statistics
{
    /// <summary>
    /// A database file of its own for each test, and a telemetry listener on 127.0.0.1.
    /// </summary>
    public abstract class StatisticsFixture : IDisposable
    {
        protected readonly string DbPath = Path.Combine(Path.GetTempPath(), "stat-" + Guid.NewGuid().ToString("N") + ".db");

        public virtual void Dispose()
        {
            // File.Delete does not throw when the file was never created.
            File.Delete(DbPath);
        }

        /// <summary>
        /// Each call makes a new storage and connection over the same file, so a read sees what
        /// earlier storages wrote.
        /// </summary>
        protected DBStatisticStorage NewStorage() => new DBStatisticStorage(new SQLiteDBConnection(DbPath));

        /// <summary>Fields of a stored row, read back through a new connection.</summary>
        protected Dictionary<string, object> Row(string table, string name)
        {
            var connection = new SQLiteDBConnection(DbPath);
            connection.Open(true);
            try
            {
                var data = connection.GetTable(table).GetById(new IDField("Name", name));
                // Null when no row has that Name; otherwise the row's fields, keyed by field name.
                return data?.Fields.ToDictionary(f => f.Key, f => f.Value);
            }
            finally
            {
                connection.Close();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port; it is released again right away, so the number is
            // only likely to be free when the caller binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Answers one POST with 200 and gives its body, un-gzipped.</summary>
        protected static (string Url, Task<byte[]> Body) ListenOnce()
        {
            // HttpListener prefixes must end with a slash.
            var url = $"http://127.0.0.1:{FreePort()}/statistics/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var body = Task.Run(() =>
            {
                try
                {
                    // Takes only the first request; the finally closes the listener after it, or
                    // when reading fails.
                    var context = listener.GetContext();
                    var received = new MemoryStream();
                    // The body must be gzip, or decompressing throws and the task faults.
                    using (var zip = new GZipStream(context.Request.InputStream, CompressionMode.Decompress))
                        zip.CopyTo(received);
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                    return received.ToArray();
                }
                finally
                {
                    listener.Close();
                }
            });
            return (url, body);
        }
    }

    static class TaskExtensions
    {
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int seconds)
        {
            // If the delay finishes first, throws TimeoutException and leaves the task running;
            // otherwise awaiting the task returns its result or rethrows its exception.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
                throw new TimeoutException();
            return await task;
        }
    }
}
