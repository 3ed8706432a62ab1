/*
 * Keeps named string variables as rows of a table with a Name key and a Value column, with an
 * in-memory cache in front. Writes made while the connection is closed are queued, keeping the
 * last value per name, and SaveNewVariables writes them once DBStatisticStorage opens the
 * connection. Reads check the cache first and fall back to the database only while the connection
 * is open.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public class VariableStatisticTable
    {
        private StatisticTable statisticTable;
        /// <summary>
        /// Pending writes, mapping each name to its value and replace flag.
        /// </summary>
        private Dictionary<string, KeyValuePair<string, bool>> notSaved = new Dictionary<string, KeyValuePair<string, bool>>();
        /// <summary>
        /// Cache of known values per name; a cached null reads back as an empty value.
        /// </summary>
        private Dictionary<string, string> _cache = new Dictionary<string, string>();

        public VariableStatisticTable(StatisticTable table)
        {
            statisticTable = table;
        }
        public bool IsOpened => statisticTable.DBConnection.IsOpened;
        public bool HasNotSavedVars => notSaved.Count > 0;

        internal void SaveNewVariables()
        {
            if (!HasNotSavedVars)
                return;
            foreach (var s in notSaved)
            {
                SaveVariable(s.Key, s.Value.Key, s.Value.Value);
            }
            // Cleared after every write has been attempted; SaveVariable swallows errors, so a
            // failed write is not retried.
            notSaved.Clear();
        }

        private void SaveVariable(string fieldName, string obj, bool replace)
        {
            try
            {
                var data = new DictionaryData(statisticTable.Table);
                data.Id = new IDField("Name", fieldName);
                data.Replace = replace;
                data.Add("Value", obj);
                // Written through StatisticTable.Add with exist null, so no prior lookup is made
                // here.
                statisticTable.Add(data, null);
            }
            catch
            {
            }
        }

        internal void AddVar(string fieldName, string obj, bool replace)
        {
            if (string.IsNullOrEmpty(fieldName))
                return;
            if (IsOpened)
            {
                SaveVariable(fieldName, obj, replace);
            }
            else
            {
                if (notSaved.ContainsKey(fieldName))
                    notSaved[fieldName] = new KeyValuePair<string, bool>(obj, replace);
                else 
                    notSaved.Add(fieldName, new KeyValuePair<string, bool>(obj,replace));
            }
            lock (_cache)
            {
                // A non-replacing write keeps an existing cached value; AddVar("k", "a", false)
                // after "b" is cached still reads "b" from the cache.
                if (_cache.ContainsKey(fieldName))
                {
                    if (replace)
                        _cache[fieldName] = obj;
                }
                else
                    _cache.Add(fieldName, obj);
            }
        }

        internal string GetVar(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return null;
            lock(_cache)
            {
                if (_cache.ContainsKey(fieldName))
                    return _cache[fieldName] ?? "";
            }
            if (IsOpened)
            {
                try
                {
                    var res = GetFirstByField("Name", fieldName);
                    if (res != null)
                    {
                        foreach (var field in res.Fields)
                        {
                            if (field.Key == "Value")
                            {
                                lock (_cache)
                                    _cache[fieldName] = $"{field.Value}";
                                return $"{field.Value}";
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // Null when the name is not cached and not found, or when the connection is closed.
            return null;
        }

        public IData GetFirstByField(string field, object value)
        {
            return statisticTable.GetFirstByField(field, value);
        }
    }
}
