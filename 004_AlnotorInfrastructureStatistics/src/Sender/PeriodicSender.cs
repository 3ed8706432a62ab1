/*
 * Uploads the whole statistic storage over HTTP as a gzip-compressed POST once per period, seven
 * days unless another period is given, and keeps the last send time as a local variable in that
 * storage. A caller passes the date from GetLastSendDate to GetNextPeriod, calls Send when the
 * result is zero or less, and then records the time with StoreLastSendDate. IsEnabled gates both
 * the period check and the upload.
 */
using System;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using Alnotor.Infrastructure.Statistics.Storage;
using System.Net;

namespace Alnotor.Infrastructure.Statistics.Sender
{
    public class PeriodicSender : IStatisticSender
    {
        private readonly string _url = "";
        private readonly TimeSpan _period = TimeSpan.FromDays(7);
        private const string URL = "http://telemetry.example/statistics";
        private const int BUFFER_SIZE = 8192;
        public const string LAST_DATE_VAR = "LastSendTime";

        public PeriodicSender(TimeSpan period)
            : this(period, true)
        {
        }

        public PeriodicSender(bool enabled)
            : this(TimeSpan.FromDays(7), enabled)
        {
        }

        public PeriodicSender(string url, TimeSpan period)
            : this(url, period, true)
        {
        }

        public PeriodicSender(TimeSpan period, bool enabled)
            : this(URL, period, enabled)
        {
        }

        public PeriodicSender(string url, TimeSpan period, bool enabled)
        {
            _url = url;
            _period = period;
            IsEnabled = enabled;
        }

        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetNextPeriod(DateTime lastSendTime)
        {
            // A disabled sender returns the most negative span; Send then refuses on its own
            // IsEnabled check.
            if (!IsEnabled)
                return TimeSpan.MinValue;

            // For example, a last send three days ago with a 7-day period returns about four days;
            // a period that is already over returns exactly zero.
            var nextTime = lastSendTime + _period;
            var current = DateTime.Now;
            if (nextTime < current)
                return TimeSpan.Zero;

            return nextTime - current;
        }

        public bool Send(IStatisticStorage storage)
        {
            if (!IsEnabled || string.IsNullOrEmpty(_url) || storage == null)
                return false;

            var stream = storage.GetStreamToSend();
            if (stream == null)
                return false;
            // The storage stream is disposed when Send returns, whichever path it takes.
            using (stream)
            try
            {
                var myWebRequest = (HttpWebRequest) WebRequest.Create(_url);
                myWebRequest.Method = "POST";
                using (var resultStream = myWebRequest.GetRequestStream())
                using (var zip = new GZipStream(resultStream, CompressionMode.Compress, true))
                {
                    var buffer = new byte[BUFFER_SIZE];
                    int readBytes;
                    do
                    {
                        readBytes = stream.Read(buffer, 0, buffer.Length);
                        // The final read of 0 bytes writes nothing and ends the loop.
                        zip.Write(buffer, 0, readBytes);
                    } while (readBytes > 0);
                }
                // GetResponse throws for error statuses, and the catch turns that into false; the
                // check below handles any other status that is not OK.
                using (var webResponse = myWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void StoreLastSendDate(IStatisticStorage storage, DateTime date)
        {
            if (storage != null)
            {
                try
                {
                    if (storage.Open(true))
                    {
                        // Stored in invariant culture so GetLastSendDate can parse it back
                        // regardless of machine locale; replace=true overwrites the previous date.
                        storage.StoreLocalVar(LAST_DATE_VAR, date.ToString(CultureInfo.InvariantCulture), true);
                    }
                }
                finally
                {
                    // Close runs even when Open failed.
                    storage.Close();
                }
            }
        }

        public DateTime GetLastSendDate(IStatisticStorage storage)
        {
            if (storage == null)
                return DateTime.Now;
            try
            {
                if (storage.Open(true))
                {
                    var res = storage.GetLocalVar(LAST_DATE_VAR);
                    if (res != null)
                    {
                        DateTime dt;
                        if (DateTime.TryParse(res, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            return dt;
                    }
                    else
                        storage.StoreLocalVar(LAST_DATE_VAR, DateTime.Now.ToString(CultureInfo.InvariantCulture), false);
                }
            }
            finally
            {
                storage.Close();
            }
            // Also reached when the storage does not open or the stored text does not parse.
            return DateTime.Now;
        }
    }
}
