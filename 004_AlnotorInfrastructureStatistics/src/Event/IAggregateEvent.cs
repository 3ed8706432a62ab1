/*
 * Declares an event that has a Name and can be merged with another event.
 */
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public interface IAggregateEvent : IEvent
    {
        string Name { get; }

        IAggregateEvent Aggregate(IAggregateEvent data);
    }
}
