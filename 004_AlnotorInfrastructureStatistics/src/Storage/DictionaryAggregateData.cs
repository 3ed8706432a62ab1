/*
 * Holds one statistic row as named fields, plus a merge step that compares the row with a
 * previously stored one. Aggregate passes every field of the stored row to a per-field callback,
 * then runs a finish callback that adjusts this row's own fields, and returns this row. The static
 * factories build counters whose callbacks share local flags: max counters drop their maximum
 * fields when the stored maximum is at least as large, average counters fold the stored AVG into a
 * new one, and the per-day counter accumulates a daily value and rolls averages when the day
 * changes.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public class DictionaryAggregateData : IAggregateData
    {
        private Action<string, object> _act;
        private Action _onFinish;

        public DictionaryAggregateData(string table, Action<string, object> aggregate, Action onFinish = null)
        {
            this.Table = table;
            this.Dictionary = new Dictionary<string, object>();
            // Fields exposes the same dictionary, so Add and Remove are visible through it.
            this.Fields = this.Dictionary;
            this._act = aggregate;
            Replace = false;
            this._onFinish = onFinish;
        }

        public Dictionary<string, object> Dictionary { get; }

        public IDField Id { get; set; }

        public IEnumerable<KeyValuePair<string, object>> Fields { get; }

        public string Table { get; private set; }

        public virtual bool Replace { get; set; }

        public void Add(string key, object value)
        {
            // Add overwrites an existing key instead of throwing, which the finish callbacks rely
            // on when they rewrite AVG or Value.
            if (Dictionary.ContainsKey(key))
                Dictionary[key] = value;
            else
                Dictionary.Add(key, value);
        }
        public void Remove(string key)
        {
            Dictionary.Remove(key);
        }

        public IData Aggregate(IData lastData)
        {
            // With no stored row or no stored fields, neither callback runs and the row is
            // returned unchanged.
            if(lastData != null && lastData.Fields != null)
            {
                foreach (var f in lastData.Fields)
                {
                    // Each callback failure is swallowed per field, so one bad value does not stop
                    // the rest of the merge.
                    try
                    {
                        this._act?.Invoke(f.Key, f.Value);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    this._onFinish?.Invoke();
                }
                catch
                {
                }
            }
            return this;
        }

        public static IAggregateData CreateIntMaxCounter(string tableName, string group,  int value, int maxValue)
        {
            // The recorded maximum is never below the current value; for example, value 7 with
            // maxValue 5 stores MaxValue 7.
            if (value > maxValue)
                maxValue = value;

            DictionaryAggregateData res = null;
            bool remove = false;
            res = new DictionaryAggregateData(tableName, (k, v) =>
            {
                // Only an int MaxValue is compared; a stored value of another type leaves remove
                // false.
                if (k == "MaxValue" && v is int && ((int)v) >= maxValue)
                    remove = true;
            }, () =>
            {
                if (remove)
                {
                    // Dropping both fields keeps this row from carrying a maximum that is not
                    // greater than the stored one.
                    res.Remove("MaxValue");
                    res.Remove("MaxValueDate");
                }
            });
            res.Id = new IDField("Name", group);
            res.Add("Value", value);
            var now = DateTime.Now;
            res.Add("ValueDate", now);
            res.Add("MaxValue", maxValue);
            res.Add("MaxValueDate", now);
            return res;
        }

        public static IAggregateData CreateDoubleAVGCounter(string tableName, string group, double value, double maxValue)
        {

            if (value > maxValue)
                maxValue = value;

            DictionaryAggregateData res = null;
            bool removeMax = false;
            // prevAvg stays 0 when the stored row has no AVG, and the finish step treats 0 as no
            // earlier average.
            double prevAvg = 0;
            res = new DictionaryAggregateData(tableName, (k, v) =>
            {
                if (k == "MaxValue")
                {
                    if (Convert.ToDouble(v) - maxValue >= 0)
                    {
                        removeMax = true;
                    }
                }else if(k == "AVG")
                {
                    prevAvg = Convert.ToDouble(v);
                }
            }, () =>
            {
                if (removeMax)
                {
                    res.Remove("MaxValue");
                    res.Remove("MaxValueDate");
                }
                if(prevAvg > 0)
                {
                    // Only the previous average and this value are averaged, so each new value
                    // carries half the weight; for example, stored AVG 10 and value 15 give 12.5.
                    var val = Math.Round((prevAvg + value) / 2, 2);
                    res.Add("AVG", val);
                }
                else
                    res.Add("AVG", value);
            });
            res.Id = new IDField("Name", group);
            res.Add("Value", value);
            var now = DateTime.Now;
            res.Add("ValueDate", now);
            res.Add("MaxValue", maxValue);
            res.Add("MaxValueDate", now);
            // AVG starts as int 0, and the finish step overwrites it whenever Aggregate runs with
            // a stored row.
            res.Add("AVG", 0);
            return res;
        }

        public static IAggregateData CreateIntAVGCounter(string tableName, string group, int value, int maxValue)
        {
            if (value > maxValue)
                maxValue = value;

            DictionaryAggregateData res = null;
            bool removeMax = false;
            int prevAvg = 0;
            res = new DictionaryAggregateData(tableName, (k, v) =>
            {
                if (k == "MaxValue")
                {
                    if (Convert.ToInt32(v) - maxValue >= 0)
                    {
                        removeMax = true;
                    }
                }
                else if (k == "AVG")
                {
                    prevAvg = Convert.ToInt32(v);
                }
            }, () =>
            {
                if (removeMax)
                {
                    res.Remove("MaxValue");
                    res.Remove("MaxValueDate");
                }
                if (prevAvg > 0)
                {
                    // Integer division truncates; for example, stored AVG 10 and value 15 give 12.
                    var val = (prevAvg + value) / 2;
                    res.Add("AVG", val);
                }
                else
                    res.Add("AVG", value);
            });
            res.Id = new IDField("Name", group);
            res.Add("Value", value);
            var now = DateTime.Now;
            res.Add("ValueDate", now);
            res.Add("MaxValue", maxValue);
            res.Add("MaxValueDate", now);
            res.Add("AVG", 0);
            return res;

        }
        
        public static IAggregateData CreatePerDayCounter(string tableName, string group, DateTime date, bool replace = false, int value = 1)
        {

            DictionaryAggregateData res = null;
            bool changeDay = false;
            bool changeWeek = false;
            bool changeMonth = false;
            // Day, week and month keys are formatted once from date, and a stored key that differs
            // marks a change of period; the day key follows the current culture's short date
            // pattern.
            string dayStr = date.ToShortDateString();
            // The week number comes from the current culture's calendar, with a first-four-day
            // week rule and weeks starting on Monday.
            int week = System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            // The week number is spliced into the format text, giving the year followed by -W and
            // the week number.
            string weekStr = date.ToString("yyyy-W" + week);
            string monthStr = date.ToString("MM.yyyy");
            
            int lastValue = 0;
            int prevAvg = 0;
            int prevWeekAvg = 0;
            int prevMonthAvg = 0;
            res = new DictionaryAggregateData(tableName, (k, v) =>
            {
                
                switch (k)
                {
                    case "ValueDateTime":
                        if (string.Concat(v) != dayStr)
                            changeDay = true;
                        break;
                    case "WeekValueDateTime":
                        if (string.Concat(v) != weekStr)
                            changeWeek = true;
                        break;
                    case "MonthValueDateTime":
                        if (string.Concat(v) != monthStr)
                            changeMonth = true;
                        break;
                    case "Value":
                        // Value and the week and month averages are read only when they are stored
                        // as int; AVG goes through Convert.ToInt32.
                        if (v is int)
                            lastValue = (int)v;
                        break;
                    case "WeekAVGValue":
                        if (v is int)
                            prevWeekAvg = (int)v;
                        break;
                    case "MonthAVGValue":
                        if (v is int)
                            prevMonthAvg = (int)v;
                        break;
                    case "AVG":
                        prevAvg = Convert.ToInt32(v);
                        break;
                }
            }, () =>
            {
                // On the same day, Value accumulates (for example, stored 3 plus value 1 gives 4)
                // or is replaced, and once an AVG exists the rollup fields are removed from this
                // row.
                if (!changeDay)
                {
                    if (replace)
                        res.Add("Value", value);
                    else
                        res.Add("Value", lastValue + value);
                    if(prevAvg != 0)               
                    {
                        res.Remove("LastDayValue");
                        res.Remove("ValueDateTime");
                        res.Remove("AVG");
                        res.Remove("WeekAVGValue");
                        res.Remove("MonthAVGValue");
                        res.Remove("WeekValueDateTime");
                        res.Remove("MonthValueDateTime");
                    }
                }
                else
                {
                    // On a new day, the stored Value becomes LastDayValue and is folded into AVG,
                    // so prior AVG 6 and lastValue 10 give 8, while Value keeps only this call's
                    // value.
                    res.Add("LastDayValue", lastValue);
                    int val = 0;
                    if(prevAvg == 0)
                        val = lastValue;
                    else
                        val = (prevAvg + lastValue) / 2;
                    res.Add("AVG", val);

                    // Within the same week the weekly average takes in the finished day and the
                    // week key is dropped; on a new week WeekAVGValue stays 0 and the new week key
                    // is written.
                    if (!changeWeek)
                    {
                        if (prevWeekAvg == 0)
                            val = lastValue;
                        else
                            val = (prevWeekAvg + lastValue) / 2;
                        res.Add("WeekAVGValue", val);

                        res.Remove("WeekValueDateTime");
                    }
                    // The month rollup follows the same rule as the week, using the month key and
                    // MonthAVGValue.
                    if (!changeMonth)
                    {
                        if (prevMonthAvg == 0)
                            val = lastValue;
                        else
                            val = (prevMonthAvg + lastValue) / 2;
                        res.Add("MonthAVGValue", val);

                        res.Remove("MonthValueDateTime");
                    }
                }
            });
            // These fields describe a fresh row; the finish step rewrites or removes them
            // depending on the stored row.
            res.Id = new IDField("Name", group);
            res.Add("ValueDateTime", dayStr);
            res.Add("Value", value);
            res.Add("LastDayValue", 0);
            res.Add("WeekValueDateTime", weekStr);
            res.Add("WeekAVGValue", 0);
            res.Add("MonthValueDateTime", monthStr);
            res.Add("MonthAVGValue", 0);
            res.Add("AVG", 0);
            return res;
        }
    }
}
