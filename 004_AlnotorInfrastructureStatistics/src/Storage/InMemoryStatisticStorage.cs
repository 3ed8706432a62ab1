/*
 * Keeps statistic tables in process memory behind the connection interface. GetTable creates or
 * returns a named InMemoryTable; Add copies a row's fields into a new DictionaryData and stores it
 * keyed by its IDField; GetByField looks a row up by field name and value. Open and Close only
 * toggle a flag, and GetStream returns no stream. GetTable locks the table dictionary, while each
 * table locks its own rows.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public class InMemoryStatisticStorage : DB.IDBConnection
    {
        public bool IsOpened {
            get; private set;
        }

        public InMemoryStatisticStorage()
        {
            
            Data = new Dictionary<string, InMemoryTable>();
        }

        public Dictionary<string, InMemoryTable> Data
        {
            get;
        }

        public bool Open(bool immediately)
        {
            IsOpened = true;
            return true;
        }

        public DB.StatisticTable GetTable(string table)
        {
            if (string.IsNullOrEmpty(table))
                return null;

            InMemoryTable res = null;
            // The lock makes create-or-get atomic when several threads ask for the same table
            // name.
            lock (Data)
            {
                if (!Data.ContainsKey(table))
                {
                    res = new InMemoryTable(this, table);
                    Data.Add(table, res);
                }
                else
                    res = Data[table];
                return res;
            }
        }

        public System.IO.Stream GetStream()
        {
            return null;
        }

        public void Add(DB.StatisticTable table, IData data, bool? exist)
        {
            if (!(table is InMemoryTable) || data == null)
                return;

            // Copying the fields means later changes to the caller's fields do not alter the
            // stored row; the Id object itself is shared.
            DictionaryData newData = new DictionaryData(table.Table);
            newData.Id = data.Id;
            newData.Replace = data.Replace;
            foreach (var field in data.Fields)
            {
                newData.Add(field.Key, field.Value);
            }
            // The returned id, possibly with an auto-assigned number, is written back to the
            // caller's data; it is null when nothing was stored.
            data.Id = ((InMemoryTable)table).AddData(newData, exist);
        }

        public IEnumerable<IData> GetByField(DB.StatisticTable table, string field, object value)
        {
            var mtable = table as InMemoryTable;
            if (mtable == null)
                return null;
            return mtable.GetData(field, value);
        }

        public void Close()
        {
            IsOpened = false;
        }

        public void Init()
        {
        }

        public class InMemoryTable : DB.StatisticTable
        {
            /// <summary>
            /// Holds the next automatic id, starting at 1, given to rows whose id value is int 0.
            /// </summary>
            private int incrementCount;

            public InMemoryTable(DB.IDBConnection connection, string strTableName) : base(connection, strTableName)
            {
                Rows = new Dictionary<IDField, IData>();
                this.incrementCount = 1;
            }

            private Dictionary<IDField, IData> Rows
            {
                get;
                set;
            }
            
            public IDField AddData(IData last, bool? exist)
            {
                var field = last.Id;
                if(field == null || field.Value == null)
                {
                    return field;
                }
                lock (this.Rows)
                {
                    // For example, the first two rows with id value 0 become 1 and 2; the IDField
                    // is changed in place, so the caller sees the new number.
                    if (field.Value is int && (int)field.Value == 0)
                        field.Value = incrementCount++;

                    // A true exist replaces the row only when Replace is set, false adds it and
                    // throws on a duplicate id, and null checks the dictionary itself.
                    if (exist.HasValue)
                    {
                        if (exist.Value)
                        {
                            if(last.Replace)
                                this.Rows[last.Id] = last;
                        }
                        else
                            this.Rows.Add(last.Id, last);
                        return field;
                    }
                    else
                    {
                        if (this.Rows.ContainsKey(last.Id))
                        {
                            if (last.Replace)
                            {
                                this.Rows[last.Id] = last;
                                return field;
                            }
                        }
                        else
                        {
                            this.Rows.Add(last.Id, last);
                            return field;
                        }
                    }
                }
                // This is reached only when the row already exists and Replace is false.
                return null;
            }

            public IEnumerable<IData> GetData(string field, object value)
            {
                // As an iterator, this takes the lock only when enumerated; it yields at most one
                // row because ids are unique keys.
                if (string.IsNullOrEmpty(field))
                    yield break;
                lock (this.Rows)
                {
                    IDField id = new IDField(field, value);
                    if (Rows.ContainsKey(id))
                    {
                        yield return Rows[id];
                    }
                }
            }
        }
    }
}
