/*
 * Declares a bounded event buffer that accepts events, hands back batches for storing and counts
 * rejected additions.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public interface IEventCollector
    {
        int MaxCapacity { get; set; }

        bool AddEvent(IEvent evnt);

        IEnumerable<IEvent> GetDataToStore(int maxCount);

        int GetRejectedCount();
    }
}
