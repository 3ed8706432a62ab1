/*
 * Defines a stored record as a table name, an id, a replace flag and named field values. Aggregate
 * records merge with a previous record.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public interface IData
    {
        string Table { get; }

        IDField Id { get; set; }

        bool Replace { get; set; }

        IEnumerable<KeyValuePair<string, object>> Fields { get; }
    }

    public interface IAggregateData : IData
    {
        IData Aggregate(IData lastData);
    }
}
