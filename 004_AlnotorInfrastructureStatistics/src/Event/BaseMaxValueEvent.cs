/*
 * Tracks a named counter's latest value along with the highest value seen. Repeated events of the
 * same kind are merged, and the result is emitted as one int max-counter record for the event's
 * table.
 */
using System.Collections.Generic;

using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public class BaseMaxValueEvent : IAggregateEvent
    {
        private string _tableName;

        public int Count { get; set; }

        public int MaxCount { get; set; }

        public BaseMaxValueEvent(int count, string group, string tableName)
        {
            Count = count;
            MaxCount = count;

            _tableName = tableName;

            Name = group;
        }

        public string Name { get; }

        public bool Important => false;

        /// <summary>
        /// The incoming Count replaces the current one, and the larger MaxCount is kept. For
        /// example, 3/5 merged with 7/7 gives 7/7, and then merging 2/2 gives 2/7. Input of any
        /// other type is ignored, and this instance is returned unchanged.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            var max = data as BaseMaxValueEvent;
            if (max != null)
            {
                Count = max.Count;
                if (max.MaxCount > MaxCount)
                {
                    MaxCount = max.MaxCount;
                }
            }

            return this;
        }

        public IEnumerable<IData> GetData()
        {
            yield return DictionaryAggregateData.CreateIntMaxCounter(_tableName, Name, Count, MaxCount);
        }

        public static void SendEvent(int count, string group, string tableName)
        {
            Statistic.Instance.SendEvent(new BaseMaxValueEvent(count, group, tableName));
        }
    }
}
