/*
 * Declares a database connection that opens and closes, looks up tables by name, adds records,
 * finds records by field value and exposes a stream.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public interface IDBConnection
    {
        bool IsOpened { get; }

        void Close();

        bool Open(bool immediately);

        StatisticTable GetTable(string table);

        Stream GetStream();

        void Add(StatisticTable table, IData data, bool? exist);

        IEnumerable<IData> GetByField(StatisticTable table, string field, object value);

        void Init();
    }
}
