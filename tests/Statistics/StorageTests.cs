/*
 * Exercises the statistics storage by writing records through fresh storage objects and reading
 * the results back through the fixture's Row helper and the SQLite file at DbPath. The tests cover
 * plain records keyed by a Name column, column typing, and the max, average and per-day counters
 * built by DictionaryAggregateData. They also check local variables across a reopen and the file
 * stream handed out for sending. Because Store opens and closes its own storage, consecutive calls
 * act as separate sessions on the same file.
 */
using System;
using System.Linq;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Xunit;

namespace Backend.Tests.Statistics
{
    public class StorageTests : StatisticsFixture
    {
        /// <summary>
        /// Each call opens a new storage with true, stores, and closes; a failed Open fails the
        /// test before anything is written.
        /// </summary>
        void Store(params IData[] data)
        {
            var storage = NewStorage();
            Assert.True(storage.Open(true));
            storage.Store(data);
            storage.Close();
        }

        /// <summary>
        /// Builds a one-value record for table "Table" keyed by column Name; replace decides
        /// whether an existing row with the same key is overwritten.
        /// </summary>
        static DictionaryData Data(object name, object value, bool replace)
        {
            var data = new DictionaryData("Table", replace) { Id = new IDField("Name", name) };
            data.Add("Value", value);
            return data;
        }

        [Fact]
        public void RowsAreStoredAndReplacedOnlyWhenAsked()
        {
            Store(Data("a", "first", false), Data("b", 5, false));
            // Same key with replace false, so the earlier row must survive unchanged.
            Store(Data("a", "kept", false));
            Assert.Equal("first", Row("Table", "a")["Value"]);

            Store(Data("a", "replaced", true));
            Assert.Equal("replaced", Row("Table", "a")["Value"]);
            Assert.Equal("5", Row("Table", "b")["Value"]);
            Assert.Null(Row("Table", "c"));

            // A Guid key is matched through its string form when the row is read back.
            var guid = Guid.NewGuid();
            Store(Data(guid, "first", true));
            Store(Data(guid, "second", true));
            Assert.Equal("second", Row("Table", guid.ToString())["Value"]);
        }

        [Fact]
        public void NewFieldsAddColumnsOfTheirType()
        {
            // Four numeric CLR types go into one new table, and each is expected to come back as
            // the same type.
            var data = new DictionaryData("Typed", true) { Id = new IDField("Name", "x") };
            data.Add("Count", 3);
            data.Add("Ratio", 0.5);
            data.Add("Price", 1.25m);
            data.Add("Total", 7L);
            Store(data);

            var row = Row("Typed", "x");
            Assert.Equal(3, row["Count"]);
            Assert.Equal(0.5, row["Ratio"]);
            Assert.Equal(1.25m, row["Price"]);
            // The long column is checked through the table schema of a direct connection rather
            // than through a row value.
            Assert.Equal(typeof(long), new SQLiteDBConnection(DbPath).GetTable("Typed").GetColumn("Total").DataType);
        }

        [Fact]
        public void MaxCounterKeepsTheMaximum()
        {
            Store(DictionaryAggregateData.CreateIntMaxCounter("Max", "Users", 5, 5));
            // Value follows the latest sample (3) while MaxValue keeps the highest seen (5); the
            // later sample of 8 then raises MaxValue.
            Store(DictionaryAggregateData.CreateIntMaxCounter("Max", "Users", 3, 3));

            var row = Row("Max", "Users");
            Assert.Equal(3, row["Value"]);
            Assert.Equal(5, row["MaxValue"]);

            Store(DictionaryAggregateData.CreateIntMaxCounter("Max", "Users", 8, 8));
            Assert.Equal(8, Row("Max", "Users")["MaxValue"]);
        }

        [Fact]
        public void AverageCounterAveragesWithThePrevious()
        {
            // Worked example: samples 4, 8, 7 give Value 7 and MaxValue 8, and AVG 7.5 is the mean
            // of the previous Value 8 and the new 7, not the mean of all three.
            Store(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "Memory", 4, 4));
            Store(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "Memory", 8, 8));
            Store(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "Memory", 7, 7));

            var row = Row("Avg", "Memory");
            Assert.Equal(7.0, row["Value"]);
            Assert.Equal(8.0, row["MaxValue"]);
            Assert.Equal(7.5, row["AVG"]);
        }

        [Fact]
        public void PerDayCounterCountsADayAndKeepsTheLastOnTheNext()
        {
            var today = DateTime.Now;
            // Two stores on the same day count up to 2; a store dated the next day restarts Value
            // at 1 and moves the old count into LastDayValue.
            Store(DictionaryAggregateData.CreatePerDayCounter("Daily", "Starts", today));
            Store(DictionaryAggregateData.CreatePerDayCounter("Daily", "Starts", today));
            Assert.Equal(2, Row("Daily", "Starts")["Value"]);

            Store(DictionaryAggregateData.CreatePerDayCounter("Daily", "Starts", today.AddDays(1)));
            var row = Row("Daily", "Starts");
            Assert.Equal(1, row["Value"]);
            Assert.Equal(2, row["LastDayValue"]);
            Assert.Equal(2, row["AVG"]);
            Assert.Equal(today.AddDays(1).ToShortDateString(), row["ValueDateTime"]);
        }

        [Fact]
        public void LocalVariablesAreKeptAcrossCloseAndOpen()
        {
            var storage = NewStorage();
            // Stored before Open, yet still expected after the reopen.
            storage.StoreLocalVar("Saved", "later", true);
            Assert.True(storage.Open(false));
            storage.StoreLocalVar("Kept", "1", true);
            // The false flag must not overwrite the existing "1".
            storage.StoreLocalVar("Kept", "2", false);
            storage.Close();

            var reopened = NewStorage();
            Assert.True(reopened.Open(true));
            Assert.Equal("1", reopened.GetLocalVar("Kept"));
            Assert.Equal("later", reopened.GetLocalVar("Saved"));
            // An unknown name yields null.
            Assert.Null(reopened.GetLocalVar("Missing"));
            reopened.Close();
        }

        [Fact]
        public void StreamToSendIsACopyDeletedOnceRead()
        {
            Store(Data("a", "first", false));
            // The cast gives access to the file name, so the test can check that the stream is a
            // separate file from DbPath.
            var stream = (System.IO.FileStream)NewStorage().GetStreamToSend();
            var header = new byte[15];
            stream.Read(header, 0, header.Length);
            stream.Dispose();

            // The first 15 bytes are the standard SQLite file header, so the stream carries a
            // whole database file.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));
            // The copy is gone once the stream is disposed, while the database itself stays.
            Assert.False(System.IO.File.Exists(stream.Name));
            Assert.True(System.IO.File.Exists(DbPath));
        }
    }
}
