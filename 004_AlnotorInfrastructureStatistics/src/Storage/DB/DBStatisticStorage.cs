/*
 * Stores statistic data through a database connection. Each item goes to the table it names,
 * insert or update is decided per item, and aggregate items are merged into the row they match.
 * Named string variables live in a Variable table managed by VariableStatisticTable. Open can
 * defer the real connection: a non-immediate open is recorded and carried out by the next Store,
 * and variables written while closed are queued and flushed on the next successful open.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public class DBStatisticStorage : IStatisticStorage
    {
        private const string VARIABLE_TABLE = "Variable";
        protected readonly IDBConnection _dbConnection;
        /// <summary>
        /// Set when Open deferred the connection; Store(list) then opens before writing, and Close
        /// clears the flag.
        /// </summary>
        private bool _needOpen;
        private VariableStatisticTable _variables;

        public DBStatisticStorage(IDBConnection connection)
        {
            _dbConnection = connection;
            _dbConnection?.Init();
        }

        /// <summary>
        /// Created on first use and then kept; building it needs a non-null connection.
        /// </summary>
        private VariableStatisticTable Variables =>
            _variables ?? (_variables = new VariableStatisticTable(_dbConnection.GetTable(VARIABLE_TABLE)));

        public Stream GetStreamToSend()
        {
            try
            {
                return _dbConnection.GetStream();
            }
            catch
            {
                return null;
            }
        }

        public void StoreLocalVar(string fieldName, string obj, bool replace)
        {
            if (_dbConnection != null)
                Variables.AddVar(fieldName, obj, replace);
        }

        public string GetLocalVar(string fieldName)
        {
            return _dbConnection == null ? null : Variables.GetVar(fieldName);
        }

        private void Store(IData data)
        {
            // Items are dropped without notice while the connection is not open.
            if (_dbConnection == null || !_dbConnection.IsOpened)
            {
                return;
            }
            try
            {
                if (data == null)
                    return;

                var tableName = data.Table;
                var id = data.Id;
                if (string.IsNullOrEmpty(tableName))
                    return;

                var table = _dbConnection.GetTable(tableName);
                IData found = null;
                var exists = false;
                // Replace items skip the lookup and are added with exist null.
                if (!data.Replace)
                {
                    // A lookup runs only for a non-null id value that is not an int at or below
                    // zero. For example, id 5 or "abc" is looked up, while id 0 or -1 is not and
                    // is added as new.
                    if (id != null &&
                        id.Value != null &&
                        ((!(id.Value is int) || (id.Value is int && (int) id.Value > 0))))
                    {
                        found = table.GetById(id);
                        exists = true;
                    }

                    // An aggregate item that matches a row is merged into it and written back as a
                    // replace keyed by the incoming id. A failure in the merge or write drops the
                    // item.
                    if (found != null && data is IAggregateData aggregateData)
                    {
                        try
                        {
                            found = aggregateData.Aggregate(found);
                            found.Id = id;
                            found.Replace = true;
                            table.Add(found, true);
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                // exist is null when no lookup ran, true when the row was found, and false when it
                // was looked up and missing. For example, a non-aggregate item with id 7 that
                // exists is added with true.
                table.Add(data, !exists ? null : (bool?) (found != null));
            }
            catch
            {
            }
        }

        public void Store(IEnumerable<IData> list)
        {
            if (list == null)
                return;
            if (_needOpen)
                Open(true);
            foreach (var data in list)
            {
                Store(data);
            }
        }

        public bool Open(bool immediately)
        {
            // Deferred only for a non-immediate call with no pending variables. Open(false) with
            // nothing queued returns false and leaves the connection closed, whereas queued
            // variables force a real open so they can be flushed.
            if (!_needOpen && !immediately && !Variables.HasNotSavedVars)
            {
                _needOpen = true;
                return false;
            }
            _needOpen = false;
            // The connection itself is always opened with false, whatever was asked here.
            return InternalOpenConnection(false);
        }

        private bool InternalOpenConnection(bool immediately)
        {
            if (_dbConnection == null)
                return false;
            try
            {
                var res = _dbConnection.Open(immediately);
                // Pending variables are flushed only after a successful open.
                if (res)
                    Variables.SaveNewVariables();
                return res;
            }
            catch
            {
                return false;
            }
        }

        public void Close()
        {
            try
            {
                _dbConnection.Close();
            }
            catch
            {
            }
            _needOpen = false;
        }
    }
}
