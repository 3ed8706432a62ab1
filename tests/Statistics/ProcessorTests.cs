/*
 * Tests the Statistic singleton over a fresh SQLite store for each test. An important event is
 * stored at once. With a TimerEventProcessor, events wait until its regulator allows a pass; then
 * aggregate events with the same name are merged into one row, and events over capacity are
 * counted as rejected. Dispose stops and disposes the singleton before the base deletes the file,
 * so the next test's Init starts over.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Processor.Regulator;
using Alnotor.Infrastructure.Statistics.Storage;
using Xunit;

namespace Backend.Tests.Statistics
{
    public class ProcessorTests : StatisticsFixture
    {
        class ImportantEvent : IEvent
        {
            public bool Important => true;

            public IEnumerable<IData> GetData()
            {
                // One row named Alarm in table Important, holding Value raised.
                var data = new DictionaryData("Important", true) { Id = new IDField("Name", "Alarm") };
                data.Add("Value", "raised");
                yield return data;
            }
        }

        class Regulator : IProcessorEventRegulator
        {
            /// <summary>
            /// A one-shot gate: CanProcessData returns true once for each time the test sets the
            /// gate, then closes it, so the timer runs exactly one pass. The field is volatile
            /// because the timer thread reads it.
            /// </summary>
            public volatile bool CanProcess;
            public int GetTimerInterval() => 100;
            public bool CanProcessData()
            {
                if (!CanProcess)
                    return false;
                CanProcess = false;
                return true;
            }
            /// <summary>
            /// Capacity 5: the test's five accepted events fill it, and the sixth is rejected.
            /// </summary>
            public int GetMaxCapacity() => 5;
            public int GetMaxEventPerIteration() => 100;
        }

        public override void Dispose()
        {
            Statistic.Instance.Stop();
            Statistic.Instance.Dispose();
            base.Dispose();
        }

        [Fact]
        public void ImportantEventIsStoredAtOnce()
        {
            Statistic.Instance.Init(new PocoStatisticConfiguration(TargetStatisticType.Server) { Storage = NewStorage() });

            Assert.True(Statistic.Instance.SendEvent(new ImportantEvent()));
            Assert.Equal("raised", Row("Important", "Alarm")["Value"]);
            // With no event processor configured, a non-important event is expected to be refused.
            Assert.False(Statistic.Instance.SendEvent(new BaseMaxValueEvent(1, "Users", "Load")));
        }

        static SimpleEvent Logged(string name)
        {
            var data = new DictionaryData("Log", true) { Id = new IDField("Name", name) };
            data.Add("Value", "logged");
            return new SimpleEvent(data);
        }

        [Fact]
        public void TimerProcessorMergesAggregateEventsAndCountsRejected()
        {
            var regulator = new Regulator();
            var processor = new TimerEventProcessor(new SimpleEventCollector(), regulator);
            Statistic.Instance.Init(new PocoStatisticConfiguration(TargetStatisticType.Server) { Storage = NewStorage(), EventProcessor = processor });

            // Three Load/Users maximum events with values 5, 9 and 7, plus two log events, fill
            // the capacity of 5.
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(5, "Users", "Load")));
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(9, "Users", "Load")));
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(7, "Users", "Load")));
            Assert.True(Statistic.Instance.SendEvent(Logged("first")));
            Assert.True(Statistic.Instance.SendEvent(Logged("second")));
            // The sixth event is rejected, and nothing is stored while the gate is still closed.
            Assert.False(Statistic.Instance.SendEvent(new BaseMaxValueEvent(8, "Users", "Load")));
            Assert.Null(Row("Load", "Users"));
            regulator.CanProcess = true;

            var deadline = DateTime.Now.AddSeconds(10);
            // The rejected-count row serves as the sign that the pass has written its data; waits
            // at most 10 s.
            while (Row("StatInfo", "RejectedEvent") == null && DateTime.Now < deadline)
                Thread.Sleep(100);

            // After merging, MaxValue is the largest of 5, 9 and 7, which is 9, and Value is the
            // last one sent, 7; the rejected count is 1.
            Assert.Equal(9, Row("Load", "Users")["MaxValue"]);
            Assert.Equal(7, Row("Load", "Users")["Value"]);
            Assert.NotNull(Row("Log", "first"));
            Assert.NotNull(Row("Log", "second"));
            Assert.Equal(1, Row("StatInfo", "RejectedEvent")["Value"]);
        }
    }
}
