/*
 * Provides one process-wide statistics front end, created lazily behind a double-checked lock,
 * that needs a configuration from Init before Start, Stop, SendEvent or RequestSend do anything.
 * Init builds an EventProcessorFactory from the configuration and, when AutoStart is set, starts
 * all processors through it. Events then go to the factory, while RequestSend calls the configured
 * sender directly and passes it the configured storage. Every public operation swallows exceptions
 * and reports failure by returning false or doing nothing. Dispose disposes the configured
 * processor, sender and storage when they implement IDisposable and marks the instance
 * uninitialized.
 */
using System;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;

namespace Alnotor.Infrastructure.Statistics
{
    public class Statistic : IDisposable
    {
        private static Statistic _instance;
        /// <summary>
        /// One lock guards both singleton creation and the Init, Start and Stop state changes.
        /// </summary>
        private static readonly object _lockObject = new object();

        private IStatisticConfiguration _config;
        private EventProcessorFactory _factory;

        private Statistic()
        {
            IsInitialized = false;
        }

        public static Statistic Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new Statistic();
                        }
                    }
                }
                return _instance;
            }
        }

        public bool IsInitialized
        {
            get; private set;
        }

        public void Init(IStatisticConfiguration config)
        {
            if (config == null)
                return;
            try
            {
                lock (_lockObject)
                {
                    // A second Init is ignored while the instance is initialized, so the first
                    // configuration wins until Dispose clears the flag.
                    if (IsInitialized)
                        return;
                    _config = config;
                    _factory = new EventProcessorFactory(_config);
                    // The flag is set before Start because Start returns early when uninitialized,
                    // and C# locks are reentrant, so Start can take the same lock again on this
                    // thread.
                    IsInitialized = true;
                    if (_config.AutoStart)
                        Start();
                }
            }
            catch
            {
                // If building the factory or starting it throws, the instance stays uninitialized,
                // though _config may already hold the new configuration.
                IsInitialized = false;
                return;
            }
        }
        
        public void Start()
        {
            lock (_lockObject)
            {
                if (!IsInitialized)
                    return;
                try
                {
                    _factory.StartAll();
                }
                catch
                {
                    return;
                }
            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                if (!IsInitialized)
                    return;
                try
                {
                    _factory.StopAll();
                }
                catch
                {
                    return;
                }
            }
        }
       
        public bool SendEvent(IEvent evnt)
        {
            // A null event or a call before Init returns false; otherwise the factory decides the
            // result.
            if (!IsInitialized || evnt == null)
                return false;
            try
            {
                return _factory.SendEventToProcessor(evnt);
            }
            catch
            {
                return false;
            }
        }

        public bool RequestSend()
        {
            try
            {
                if (!IsInitialized
                    || _config == null
                    || _config.Sender == null
                    || _config.Sender.IsEnabled == false)
                    return false;
                // The sender receives the configured storage, which may be null; a missing or
                // disabled sender gives false instead.
                return _config.Sender.Send(_config.Storage);
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (_config != null)
            {
                if (_config.EventProcessor != null
                    && _config.EventProcessor is IDisposable)
                    ((IDisposable)_config.EventProcessor).Dispose();
                if (_config.Sender != null
                    && _config.Sender is IDisposable)
                    ((IDisposable)_config.Sender).Dispose();
                if (_config.Storage != null
                    && _config.Storage is IDisposable)
                    ((IDisposable)_config.Storage).Dispose();
            }
            // Clearing _config makes RequestSend return false until Init runs again.
            _config = null;
            IsInitialized = false;
        }
    }
}
