/*
 * Declares an event that yields data records to store and has an importance flag.
 */
using Alnotor.Infrastructure.Statistics.Storage;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public interface IEvent
    {
        bool Important { get; }

        IEnumerable<IData> GetData();
    }
}
