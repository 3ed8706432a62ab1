/*
 * Holds a plain statistic row for a named table: an optional identity field, a Replace flag, and
 * name/value fields kept in a dictionary that Add fills.
 */
using System.Collections;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public class DictionaryData : IData {

        public DictionaryData(string table, bool replace):this(table)
        {
            this.Replace = replace;
        }

        public DictionaryData(string table)
        {
            this.Table = table;
            this.Fields = new Dictionary<string, object>();
        }

        public IDField Id { get; set; }

        public IEnumerable<KeyValuePair<string, object>> Fields { get; set; }

        public string Table { get; private set; }

        public virtual bool Replace { get; set; }

        /// <summary>
        /// Add casts Fields back to a Dictionary, so Fields must still hold one; a duplicate key
        /// throws, unlike DictionaryAggregateData.Add, which overwrites.
        /// </summary>
        public void Add(string key, object value)
        {
            ((Dictionary<string, object>)this.Fields).Add(key, value);
        }
    }
}
