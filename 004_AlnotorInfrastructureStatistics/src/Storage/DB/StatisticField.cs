/*
 * Describes one column of a statistic table: its name, the .NET type of its values, and whether it
 * is a key; the name is fixed after construction.
 */
using System;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public class StatisticField
    {
        private bool isSearch;

        public StatisticField(string fieldName, Type type, bool isKey,bool isSearch)
        {
            FieldName = fieldName;
            DataType = type;
            IsKey = isKey;
            this.isSearch = isSearch;
        }

        public Type DataType { get; set; }
        public string FieldName { get; }

        public bool IsKey { get; set; }
    }
}
