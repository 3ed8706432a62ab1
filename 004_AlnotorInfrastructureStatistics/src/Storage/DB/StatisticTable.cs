/*
 * Describes a named table on a database connection, keeps its columns keyed by name, and forwards
 * reads and writes to that connection. Every connection call is wrapped so failures are swallowed:
 * Add loses the row without notice and lookups return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public class StatisticTable
    {
        public string Table { get; }
        public bool Exist { get; set; }

        public IDBConnection DBConnection { get; }

        public Dictionary<string, StatisticField> Columns { get; }

        public StatisticTable(IDBConnection connection, string strTableName, StatisticField[] arrFields)
        {
            // A table built from a known field list is marked as existing; a duplicate field name
            // makes Dictionary.Add throw.
            Exist = true;
            DBConnection = connection;
            Table = strTableName;
            Columns = new Dictionary<string, StatisticField>();
            foreach (var f in arrFields)
            {
                Columns.Add(f.FieldName, f);
            }
        }

        public StatisticTable(IDBConnection connection, string strTableName)
        {
            // A table built without fields starts marked as not existing, and its columns are
            // added later through AddColumn.
            Exist = false;
            DBConnection = connection;
            Table = strTableName;
            Columns = new Dictionary<string, StatisticField>();
        }

        public IData GetById(IDField id)
        {
            if (id == null)
                return null;
            // Returns only the first match for the id's field and value.
            return GetFirstByField(id.FieldName, id.Value);
        }

        public void Add(IData data, bool? exist)
        {
            try
            {
                DBConnection.Add(this, data, exist);
            }
            catch
            {
                
            }
        }

        public IData GetFirstByField(string field, object value)
        {
            try
            {
                return DBConnection.GetByField(this, field, value).FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        public void AddColumn(string name, Type resultType, bool isKey)
        {
            if(!string.IsNullOrEmpty(name) && !Columns.ContainsKey(name))
                Columns.Add(name,new StatisticField(name,resultType, isKey,isKey));
        }

        public StatisticField GetColumn(string name)
        {
            if (!string.IsNullOrEmpty(name) && Columns.ContainsKey(name))
                return Columns[name];
            return null;
        }
    }
}
