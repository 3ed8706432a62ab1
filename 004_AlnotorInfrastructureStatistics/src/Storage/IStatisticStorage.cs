/*
 * Declares the statistics store. It can be opened and closed, saves records, reads and writes
 * named string values, and provides a stream to send.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public interface IStatisticStorage
    {
        Stream GetStreamToSend();

        void Store(IEnumerable<IData> enumerable);

        void StoreLocalVar(string fieldName, string obj, bool replace);

        string GetLocalVar(string fieldName);

        bool Open(bool immediately);

        void Close();
    }
}
