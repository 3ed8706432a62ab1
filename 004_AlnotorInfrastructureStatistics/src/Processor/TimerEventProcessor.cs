/*
 * Batches events in a collector and drains them to storage on a one-shot System.Threading.Timer,
 * sending the stored data through a sender when its period is due. ProcessEvent adds to the
 * collector and arms the timer if it is idle. OnTime disarms the timer and queues a low-priority
 * thread-pool job that reads a capped number of events through ProcessList, merges aggregate
 * events by name, stores each one, sends when due, and re-arms the timer in its finally. Start and
 * Stop flip Enabled and arm or disarm the timer under _lockObject, while _timerStarted and
 * _inProcess stop ProcessEvent from re-arming during a pending or running pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor.Regulator;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class TimerEventProcessor : IEventProcessor, IDisposable
    {
        public event EventHandler OnBeforeProcess;
        public event EventHandler OnAfterStart;
        private IStatisticConfiguration _configuration;
        /// <summary>
        /// True while the timer is armed for a pending tick; written under _lockObject.
        /// </summary>
        private bool _timerStarted;
        /// <summary>
        /// Set for the duration of a tick and its worker job; volatile because ProcessEvent reads
        /// it without the lock from other threads.
        /// </summary>
        private volatile bool _inProcess;
        private readonly object _lockObject = new object();
        private readonly IEventCollector _collector;
        private readonly IProcessorEventRegulator _regulator;
        private readonly Timer _timer;
        /// <summary>
        /// Rejected count last reported, so a RejectedEvent counter is emitted only when the count
        /// changed since the previous pass.
        /// </summary>
        private int _rejected;

        /// <summary>
        /// Timer.Change takes milliseconds, so without a regulator a tick is at most 100 seconds
        /// away.
        /// </summary>
        private const int DEFAULT_TIMER_INTERVAL = 100000;
        /// <summary>
        /// Cap on events fetched per pass when no regulator is given.
        /// </summary>
        private const int MAX_EVENT_PER_ITERATION = 100000;

        public TimerEventProcessor(IEventCollector collector, IProcessorEventRegulator regulator)
        {
            _collector = collector;
            _regulator = regulator;
            // Created with no due time, so the timer stays idle until StartTimer calls Change.
            _timer = new Timer(OnTime);
        }

        private IStatisticSender Sender => _configuration?.Sender;
        private IStatisticStorage Storage => _configuration?.Storage;

        public bool Enabled { get; private set; }

        public void Init(IStatisticConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void Start()
        {
            // Without Init there is no storage or sender to work with, so Start does nothing and
            // Enabled stays false.
            if (_configuration == null)
                return;
            lock (_lockObject)
            {
                Enabled = true;
                StartTimer();
            }
            try
            {
                // Raised outside the lock; handler exceptions are swallowed so they cannot undo
                // the start.
                OnAfterStart?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                Enabled = false;
                StopTimer();
            }
        }

        public bool ProcessEvent(IEvent evnt)
        {
            // Events are refused while stopped, so nothing accumulates between Stop and Start.
            if (!Enabled || _collector == null)
                return false;
            var res = _collector.AddEvent(evnt);
            // Re-arms the timer only when it is idle. During a running pass the worker's finally
            // re-arms it, so events added meanwhile wait for the next tick.
            if (!_timerStarted && !_inProcess)
                StartTimer();
            return res;
        }

        private int GetNextTime()
        {
            // Takes the smaller of the regulator interval and the time until the next send. For
            // example, an interval of 60000 ms with a send due in 30 s gives 30000. A negative
            // result is clamped to 0 so the tick fires at once.
            var res = _regulator == null ? DEFAULT_TIMER_INTERVAL : _regulator.GetTimerInterval();
            if (Sender != null)
            {
                var nextPeriodCall = Convert.ToInt32(Sender.GetNextPeriod(LastSendDateTime()).TotalMilliseconds);
                if (nextPeriodCall < res)
                    res = nextPeriodCall;
            }
            if (res < 0)
                res = 0;
            return res;
        }

        private void StartTimer()
        {
            try
            {
                var interval = GetNextTime();
                lock (_lockObject)
                {
                    // The _timerStarted check keeps a second caller from pushing back a tick that
                    // is already armed.
                    if (!_timerStarted && Enabled && interval >= 0)
                    {
                        if (_regulator != null && _collector != null)
                        {
                            // Collector capacity is refreshed from the regulator each time the
                            // timer is armed, as well as at the start of each pass.
                            _collector.MaxCapacity = _regulator.GetMaxCapacity();
                        }
                        // One-shot: the period is infinite, so each tick must re-arm explicitly,
                        // and _timerStarted takes the return value of Change.
                        _timerStarted = _timer.Change(interval, Timeout.Infinite);
                    }
                }
            }
            catch 
            {
                lock (_lockObject)
                {
                    // On any failure, including one in GetNextTime, the timer is marked not armed
                    // so a later ProcessEvent or pass can try again.
                    _timerStarted = false;
                }
            }
        }

        private void StopTimer()
        {
            lock (_lockObject)
            {
                // Disarms the timer; a callback that is already running is not stopped by this.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timerStarted = false;
            }
        }

        private void OnTime(object state)
        {
            try
            {
                // Marks the pass as running before disarming, so a concurrent ProcessEvent does
                // not re-arm the timer in between.
                _inProcess = true;
                StopTimer();
                lock (_lockObject)
                {
                    if (!Enabled)
                        return;
                }
                // The work runs as a separate thread-pool job; the timer callback only hands it
                // off.
                ThreadPool.QueueUserWorkItem(s =>
                {
                    // Saved so the pooled thread's priority is restored in the finally before the
                    // thread returns to the pool.
                    var priority = Thread.CurrentThread.Priority;
                    try
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                        if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "Statistic Data Processor";

                        if (OnBeforeProcess != null)
                        {
                            try
                            {
                                OnBeforeProcess(this, EventArgs.Empty);
                            }
                            catch
                            {
                            }
                        }

                        if (_regulator != null && _collector != null)
                        {
                            try
                            {
                                _collector.MaxCapacity = _regulator.GetMaxCapacity();

                                // When the regulator declines, the pass ends here, but the finally
                                // still re-arms the timer so the check is retried on the next
                                // tick. An exception from the regulator is ignored and the pass
                                // goes on.
                                if (!_regulator.CanProcessData())
                                    return;
                            }
                            catch
                            {
                            }
                        }

                        var maxProcess = (_regulator == null ? MAX_EVENT_PER_ITERATION : _regulator.GetMaxEventPerIteration());

                        if (Storage != null)
                        {
                            // Tracks whether this pass opened the storage, so Close is called only
                            // after a successful open. The storage is opened lazily on the first
                            // event, so a pass with no events never opens it.
                            var opened = false;
                            try
                            {
                                var firstEvent = true;
                                var cancelation = new CancelationProcess();
                                foreach (var evnt in ProcessList(maxProcess, cancelation))
                                {
                                    if (firstEvent)
                                    {
                                        // If the storage cannot be opened, the event goes back to
                                        // the collector and Cancel is set. ProcessList then stops
                                        // fetching after this event, and each later event, such as
                                        // pending aggregates, also takes this branch and is
                                        // re-queued instead of stored.
                                        if (cancelation.Cancel || (!(opened = Storage.Open(true))))
                                        {
                                            _collector.AddEvent(evnt);
                                            cancelation.Cancel = true;
                                            continue;
                                        }
                                        firstEvent = false;
                                    }
                                    try
                                    {
                                        // A failing Store loses only this event; the loop
                                        // continues with the next.
                                        Storage.Store(evnt.GetData());
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        if (evnt is IDisposable)
                                            ((IDisposable) evnt).Dispose();
                                    }
                                    catch
                                    {
                                    }
                                }
                                // Send runs when GetNextPeriod is zero or less, which includes the
                                // MinValue that PeriodicSender returns when disabled. The send
                                // time is recorded afterwards whether Send returned true or false.
                                if (Sender != null && Sender.GetNextPeriod(LastSendDateTime()) <= TimeSpan.Zero)
                                {
                                    Sender.Send(Storage);
                                    StoreLastSendTime();
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                if (opened)
                                    Storage.Close();
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Thread.CurrentThread.Priority = priority;
                        // Re-arms before clearing _inProcess, so as long as StartTimer succeeds,
                        // ProcessEvent never sees both flags false while this pass is ending.
                        StartTimer();
                        _inProcess = false;
                    }
                });
            }
            catch
            {
                // Reached when the job cannot be queued. Clearing _inProcess lets the next
                // ProcessEvent re-arm the timer, which stays disarmed until then.
                lock (_lockObject)
                {
                    _inProcess = false;
                }
            }
        }

        /// <summary>
        /// Lazily yields one pass in three stages: plain events as fetched, then aggregate events
        /// merged per Name, then counters. Aggregates with the same Name are folded; for A1, A2 and
        /// A3 it keeps A1, then A1.Aggregate(A2), then that result aggregated with A3. A null
        /// result removes the entry, discarding both sides. Aggregates with an empty Name pass
        /// through as plain events, and a throwing Aggregate skips the incoming event and keeps the
        /// prior value.
        /// </summary>
        private IEnumerable<IEvent> ProcessList(int maxCount, CancelationProcess cancelation)
        {
            var count = 0;
            var aggregateEvent = new Dictionary<string, IAggregateEvent>();
            if (_collector == null)
                yield break;
            foreach (var evnt in _collector.GetDataToStore(maxCount))
            {
                if (evnt == null)
                    continue;
                if (evnt is IAggregateEvent asAggr)
                {
                    if (!string.IsNullOrEmpty(asAggr.Name))
                    {
                        if (aggregateEvent.ContainsKey(asAggr.Name))
                        {
                            try
                            {
                                var res = aggregateEvent[asAggr.Name].Aggregate(asAggr);
                                if (res == null)
                                {
                                    aggregateEvent.Remove(asAggr.Name);
                                }
                                else
                                {
                                    aggregateEvent[asAggr.Name] = res;
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            aggregateEvent.Add(asAggr.Name, asAggr);
                        }
                        continue;
                    }
                }
                yield return evnt;
                count++;
                // Checked after the consumer resumes, so the event just yielded has already been
                // handled. A stop or cancel ends fetching, but pending aggregates are still
                // yielded below.
                if (!Enabled || cancelation.Cancel)
                    break;
            }
            foreach (var evnt in aggregateEvent)
            {
                yield return evnt.Value;
                count++;
            }

            if (cancelation.Cancel)
                yield break;
            // Reached only when the pass was not cancelled. For example, a rejected count going
            // from 3 to 5 emits one RejectedEvent counter carrying the new total 5 and remembers
            // 5.
            var rejectedCount = _collector.GetRejectedCount();
            if (_rejected != rejectedCount)
            {
                yield return
                    new SimpleEvent(DictionaryAggregateData.CreateIntAVGCounter("StatInfo", "RejectedEvent", rejectedCount,
                        rejectedCount));
                _rejected = rejectedCount;
            }
            // count covers both plain and aggregated events that were yielded; for example, 4
            // plain events plus 2 merged aggregates gives Processed 6. It excludes the
            // RejectedEvent counter.
            if (count > 0)
                yield return
                    new SimpleEvent(DictionaryAggregateData.CreateIntAVGCounter("StatInfo", "Processed", count, count));
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private class CancelationProcess
        {
            public bool Cancel { get; set; }
        }

        /// <summary>
        /// Failures count as having just sent; for PeriodicSender this postpones the next send by a
        /// full period instead of sending at once.
        /// </summary>
        private DateTime LastSendDateTime()
        {
            try
            {
                return Sender.GetLastSendDate(Storage);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        private void StoreLastSendTime()
        {
            try
            {
                // Errors are swallowed, so a failed write leaves the old date in place and the
                // period check treats the send as still due.
                Sender.StoreLastSendDate(Storage, DateTime.Now);
            }
            catch
            {
            }
        }
    }
}
