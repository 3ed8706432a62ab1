/*
 * Writes a single event straight to the configured storage on the calling thread: open the
 * storage, store the event's data, dispose the event if it is disposable, then close. Start and
 * Stop only toggle the Enabled flag. Init must supply a configuration with a storage, otherwise
 * every event is refused.
 */
using System;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class ImmediatelyEventProcessor : IEventProcessor
    {
        private IStatisticConfiguration _configuration;

        /// <summary>
        /// Re-read from the configuration on every access rather than cached.
        /// </summary>
        private IStatisticStorage StatisticStorage
        {
            get { return _configuration?.Storage; }
        }

        public bool Enabled { get; private set; }

        public void Init(IStatisticConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;
        }

        public bool ProcessEvent(IEvent evnt)
        {
            if (!Enabled || evnt == null)
                return false;
            if (StatisticStorage != null)
            {
                try
                {
                    // Returns true only when the storage opened; a failed open falls through to
                    // false. Close in the finally runs in both cases, and also when Store throws,
                    // whose exception then propagates to the caller.
                    if (StatisticStorage.Open(true))
                    {
                        var data = evnt.GetData();
                        if (data != null)
                            StatisticStorage.Store(data);
                        if (evnt is IDisposable)
                        {
                            try
                            {
                                ((IDisposable) evnt).Dispose();
                            }
                            catch
                            {
                            }
                        }
                        return true;
                    }
                }
                finally
                {
                    StatisticStorage.Close();
                }
            }
            return false;
        }
    }
}
