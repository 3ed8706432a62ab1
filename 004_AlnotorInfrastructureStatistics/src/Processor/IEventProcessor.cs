/*
 * Declares an event-handling component that is initialised from the configuration, then started
 * and stopped.
 */
using Alnotor.Infrastructure.Statistics.Event;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public interface IEventProcessor
    {
        bool Enabled { get; }

        void Init(IStatisticConfiguration configuration);

        bool ProcessEvent(IEvent evnt);

        void Start();

        void Stop();
    }
}
