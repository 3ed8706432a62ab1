/*
 * Holds the settings that Statistic.Init reads: a target type fixed at construction, an AutoStart
 * flag, and the storage, sender and event processor, which stay null until the caller assigns
 * them.
 */
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics
{
    public class PocoStatisticConfiguration : IStatisticConfiguration
    {
        public PocoStatisticConfiguration(TargetStatisticType type)
        {
            TargetType = type;
            // Because AutoStart defaults to true, Init starts every processor at once unless the
            // caller clears the flag.
            AutoStart = true;
        }

        public TargetStatisticType TargetType
        {
            get;
        }

        public bool AutoStart
        {
            get;
            set;
        }

        public IStatisticStorage Storage
        {
            get;
            set;
        }

        public IStatisticSender Sender
        {
            get;
            set;
        }

        public IEventProcessor EventProcessor
        {
            get;
            set;
        }
    }
}
