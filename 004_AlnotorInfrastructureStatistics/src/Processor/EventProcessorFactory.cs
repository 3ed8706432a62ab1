/*
 * Routes statistic events to one of two processors: important events go to an immediate processor
 * that is always created, and all others go to an optional default processor taken from the
 * configuration. The constructor initialises both with the same configuration, and
 * StartAll/StopAll switch them together. Until StartAll runs, the immediate processor stays
 * disabled and refuses events.
 */
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class EventProcessorFactory

    {
        public EventProcessorFactory(IStatisticConfiguration configuration)
        {
            Immediately = new ImmediatelyEventProcessor();

            Immediately.Init(configuration);
            if (configuration?.EventProcessor != null)
            {
                Default = configuration.EventProcessor;
                Default.Init(configuration);
            }
        }

        public ImmediatelyEventProcessor Immediately { get; }

        public IEventProcessor Default { get; }

        public bool SendEventToProcessor(IEvent evnt)
        {
            if (evnt == null)
                return false;
            if (evnt.Important && Immediately.Enabled)
                return Immediately.ProcessEvent(evnt);
            // Reached when the event is not important or the immediate processor is stopped. With
            // no configured default processor the event is dropped and false is returned.
            return Default != null && Default.Enabled && Default.ProcessEvent(evnt);
            
        }

        public void StopAll()
        {
            Immediately.Stop();
            Default?.Stop();
        }

        public void StartAll()
        {
            Immediately.Start();
            Default?.Start();
        }
    }
}
