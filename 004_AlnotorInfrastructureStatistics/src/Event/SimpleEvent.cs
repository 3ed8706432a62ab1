/*
 * Wraps one data record as an event. GetData yields only that record, and Important is never
 * assigned, so it reads false.
 */
using Alnotor.Infrastructure.Statistics.Storage;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public class SimpleEvent : IEvent
    {
        private IData _data;

        public SimpleEvent(IData data)
        {
            _data = data;
        }

        public bool Important { get; }

        public IEnumerable<IData> GetData()
        {
            yield return _data;
        }
    }
}
