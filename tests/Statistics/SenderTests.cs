/*
 * Tests PeriodicSender: the wait from a last-send date to the next send, the date that a new store
 * gets, and the sends themselves. A due period and an explicit RequestSend each post the store's
 * SQLite file, gzipped, to a one-shot listener from ListenOnce.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage;
using Xunit;

namespace Backend.Tests.Statistics
{
    public class SenderTests : StatisticsFixture
    {
        public override void Dispose()
        {
            Statistic.Instance.Stop();
            Statistic.Instance.Dispose();
            base.Dispose();
        }

        [Fact]
        public void PeriodIsDueNotDueOrDisabled()
        {
            // Nothing listens on this address; the first two tests only compute dates.
            var sender = new PeriodicSender("http://127.0.0.1:1/", TimeSpan.FromDays(7));

            // With a 7-day period, a send 8 days ago gives Zero, meaning due now; a send 1 day ago
            // leaves about 6 days; a disabled sender gives MinValue.
            Assert.Equal(TimeSpan.Zero, sender.GetNextPeriod(DateTime.Now.AddDays(-8)));
            Assert.InRange(sender.GetNextPeriod(DateTime.Now.AddDays(-1)), TimeSpan.FromDays(5.9), TimeSpan.FromDays(6));
            Assert.Equal(TimeSpan.MinValue, new PeriodicSender(false).GetNextPeriod(DateTime.Now.AddDays(-8)));
        }

        [Fact]
        public void NewStoreStartsItsPeriod()
        {
            var sender = new PeriodicSender("http://127.0.0.1:1/", TimeSpan.FromDays(7));
            // A store without a date gets the time of this first read; reading again through a new
            // storage 1.1 s later returns the same value. The range allows up to a second lost in
            // storage, and the period it starts is not yet due.
            var first = sender.GetLastSendDate(NewStorage());
            Thread.Sleep(1100);

            Assert.InRange(sender.GetLastSendDate(NewStorage()), first.AddSeconds(-1), first);
            Assert.True(sender.GetNextPeriod(first) > TimeSpan.FromDays(6));
        }

        [Fact]
        public async Task DueSendPostsTheStoreGzippedAndRecordsTheDate()
        {
            var storage = NewStorage();
            // A last-send date 8 days back makes the send due as soon as the statistic starts.
            new PeriodicSender(true).StoreLastSendDate(storage, DateTime.Now.AddDays(-8));
            var (url, body) = ListenOnce();
            var processor = new TimerEventProcessor(new SimpleEventCollector(), null);
            Statistic.Instance.Init(new PocoStatisticConfiguration(TargetStatisticType.Server)
            {
                Storage = storage,
                Sender = new PeriodicSender(url, TimeSpan.FromDays(7)),
                EventProcessor = processor,
            });

            // The body arrives un-gzipped; it should begin with the SQLite file header and contain
            // the LastSendTime text.
            var sent = Encoding.ASCII.GetString(await body.TimeoutAfter(10));
            Assert.StartsWith("SQLite format 3", sent);
            Assert.Contains("LastSendTime", sent);

            // Gives the sender time to record the new date after the post; it is read back through
            // a new storage.
            Thread.Sleep(500);
            var last = new PeriodicSender(true).GetLastSendDate(NewStorage());
            Assert.InRange(last, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public async Task RequestSendPostsTheStore()
        {
            var storage = NewStorage();
            storage.Open(true);
            // Puts one aggregate counter into the store before Init.
            storage.Store(new[] { DictionaryAggregateData.CreateIntMaxCounter("Load", "Users", 1, 1) });
            storage.Close();
            var (url, body) = ListenOnce();
            Statistic.Instance.Init(new PocoStatisticConfiguration(TargetStatisticType.Server)
            {
                Storage = storage,
                Sender = new PeriodicSender(url, TimeSpan.FromDays(7)),
            });

            // The store has no send date, so its new 7-day period is not due, and the post must
            // come from this request.
            Assert.True(Statistic.Instance.RequestSend());
            Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(await body.TimeoutAfter(10)));
        }
    }
}
