/*
 * Stores statistic records in a SQLite file and creates tables and columns on demand from the
 * values it is given. Callers Init the file, then Open one shared connection and later Close it.
 * Add and GetByField do nothing while that connection is closed, whereas GetTable can read the
 * schema through a temporary connection. Every use of the connection goes through one lock. The
 * schema read by ReadColumns drives table creation, column adding and the typing of read values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Microsoft.Data.Sqlite;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// Хранилище статистики в файле SQLite
    /// </summary>
    public class SQLiteDBConnection : IDBConnection
    {
        private readonly string _path;
        /// <summary>
        /// A Monitor lock, so ReadColumns calling Open and Close while GetTable already holds the
        /// lock re-enters instead of deadlocking.
        /// </summary>
        private readonly object _lock = new object();
        private SqliteConnection _connection;

        public SQLiteDBConnection(string path)
        {
            _path = path;
        }

        public bool IsOpened => _connection != null;

        /// <summary>
        /// Pooling is off, so disposing a connection closes it instead of returning it to a pool.
        /// </summary>
        private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString();

        public void Init()
        {
            // Opening a connection once creates the empty database file when none exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using (var connection = new SqliteConnection(ConnectionString))
                connection.Open();
        }

        public bool Open(bool immediately)
        {
            lock (_lock)
            {
                if (_connection == null)
                {
                    var connection = new SqliteConnection(ConnectionString);
                    connection.Open();
                    _connection = connection;
                }
                return true;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }

        public StatisticTable GetTable(string table)
        {
            if (string.IsNullOrEmpty(table))
                return null;
            lock (_lock)
            {
                // With no connection and no file yet, the schema counts as empty, because a
                // temporary connection would create the file.
                var columns = IsOpened || File.Exists(_path) ? ReadColumns(table) : new Dictionary<string, (string Type, bool IsKey)>();
                if (columns.Count == 0)
                    return new StatisticTable(this, table);
                return new StatisticTable(this, table, columns
                    .Select(c => new StatisticField(c.Key, SQLiteTypeHelper.GetRealType(c.Value.Type), c.Value.IsKey, c.Value.IsKey))
                    .ToArray());
            }
        }

        public Stream GetStream()
        {
            var copy = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(_path) + "_" + Guid.NewGuid().ToString("N") + ".db");
            lock (_lock)
                File.Copy(_path, copy, true);
            return new FileDeleteFileStream(copy, FileMode.Open);
        }

        public void Add(StatisticTable table, IData data, bool? exist)
        {
            var id = data?.Id;
            if (table == null || id == null || id.Value == null || !IsOpened)
                return;
            lock (_lock)
            {
                var fields = data.Fields.Where(f => f.Key != id.FieldName && f.Value != null).ToList();
                CreateTableAndColumns(table, id, fields);

                // An int id of 0 asks for the next key: the current maximum plus one, or 1 on an
                // empty table. For example, keys 1, 2 and 5 give 6, and the new value is written
                // back into data.Id.
                if (id.Value is int && (int)id.Value == 0)
                    id.Value = Convert.ToInt32(Execute($"SELECT IFNULL(MAX({Quote(id.FieldName)}), 0) + 1 FROM {Quote(table.Table)}", new List<object>()));

                // A non-null exist skips the lookup: true takes the update path and false inserts;
                // null counts the rows that have this id.
                var found = exist ?? Convert.ToInt64(Execute($"SELECT COUNT(*) FROM {Quote(table.Table)} WHERE {Quote(id.FieldName)} = @p0", new List<object> { ToDbValue(id.Value) })) > 0;
                var values = fields.Select(f => ToDbValue(f.Value)).ToList();
                // Parameters are numbered by list position. For fields a and b, the insert is
                // INSERT (id, a, b) VALUES (@p0, @p1, @p2) and the update is SET a = @p0, b = @p1
                // WHERE id = @p2. Null fields were left out, so an update keeps those columns
                // unchanged.
                if (!found)
                {
                    values.Insert(0, ToDbValue(id.Value));
                    var names = new[] { id.FieldName }.Concat(fields.Select(f => f.Key)).Select(Quote);
                    Execute($"INSERT INTO {Quote(table.Table)} ({string.Join(", ", names)}) VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))})", values);
                }
                else if (data.Replace && fields.Count > 0)
                {
                    values.Add(ToDbValue(id.Value));
                    var sets = fields.Select((f, i) => $"{Quote(f.Key)} = @p{i}");
                    Execute($"UPDATE {Quote(table.Table)} SET {string.Join(", ", sets)} WHERE {Quote(id.FieldName)} = @p{fields.Count}", values);
                }
            }
        }

        public IEnumerable<IData> GetByField(StatisticTable table, string field, object value)
        {
            var res = new List<IData>();
            // Returns an empty list, never null, for a bad request, a closed connection or a field
            // that is not a column (a missing table has none).
            if (table == null || string.IsNullOrEmpty(field) || !IsOpened)
                return res;
            lock (_lock)
            {
                var columns = ReadColumns(table.Table);
                if (!columns.ContainsKey(field))
                    return res;
                // Null when the table has no primary key; every non-null column then goes into the
                // fields.
                var key = columns.FirstOrDefault(c => c.Value.IsKey).Key;
                using (var command = CreateCommand($"SELECT * FROM {Quote(table.Table)} WHERE {Quote(field)} = @p0", new List<object> { ToDbValue(value) }))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var data = new DictionaryData(table.Table);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var name = reader.GetName(i);
                            var val = reader.IsDBNull(i) ? null : FromDbValue(reader, i, SQLiteTypeHelper.GetRealType(columns[name].Type));
                            // The key column becomes the Id even when it is null; other null
                            // columns are skipped, as Add skips them.
                            if (name == key)
                                data.Id = new IDField(name, val);
                            else if (val != null)
                                data.Add(name, val);
                        }
                        res.Add(data);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Needs the lock and an open connection. A missing table is created with only the id as
        /// primary key. Each new field then adds a column typed from the first value that carries
        /// it.
        /// </summary>
        private void CreateTableAndColumns(StatisticTable table, IDField id, List<KeyValuePair<string, object>> fields)
        {
            var columns = ReadColumns(table.Table);
            if (columns.Count == 0)
            {
                var idType = SQLiteTypeHelper.GetSQLiteType(id.Value.GetType());
                Execute($"CREATE TABLE IF NOT EXISTS {Quote(table.Table)} ({Quote(id.FieldName)} {idType} PRIMARY KEY)", new List<object>());
                table.AddColumn(id.FieldName, SQLiteTypeHelper.GetRealType(idType), true);
                table.Exist = true;
                columns[id.FieldName] = (idType, true);
            }
            foreach (var f in fields.Where(f => !columns.ContainsKey(f.Key)))
            {
                var type = SQLiteTypeHelper.GetSQLiteType(f.Value.GetType());
                Execute($"ALTER TABLE {Quote(table.Table)} ADD COLUMN {Quote(f.Key)} {type}", new List<object>());
                table.AddColumn(f.Key, SQLiteTypeHelper.GetRealType(type), false);
            }
        }

        private Dictionary<string, (string Type, bool IsKey)> ReadColumns(string table)
        {
            var res = new Dictionary<string, (string Type, bool IsKey)>();
            // Used without the shared connection only from GetTable; the connection opened here is
            // closed again in finally, even when the read throws.
            var temporary = _connection == null;
            if (temporary)
                Open(true);
            try
            {
                using (var command = CreateCommand($"PRAGMA table_info({Quote(table)})", new List<object>()))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        res[reader.GetString(1)] = (reader.GetString(2), reader.GetInt64(5) > 0);
                }
            }
            finally
            {
                if (temporary)
                    Close();
            }
            return res;
        }

        private object Execute(string sql, List<object> values)
        {
            using (var command = CreateCommand(sql, values))
                return command.ExecuteScalar();
        }

        private SqliteCommand CreateCommand(string sql, List<object> values)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Count; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        private static object ToDbValue(object value)
        {
            // Values whose type maps to TEXT are stored in their string form.
            if (value != null && SQLiteTypeHelper.GetSQLiteType(value.GetType()) == "TEXT")
                return Convert.ToString(value);
            return value;
        }

        private static object FromDbValue(SqliteDataReader reader, int i, Type type)
        {
            // SQLite returns integers as long, so the declared type turns them into int or double,
            // and decimal and DateTime go through the reader's conversions.
            var value = reader.GetValue(i);
            if (type == typeof(int) && value is long)
                return reader.GetInt32(i);
            if (type == typeof(double) && value is long)
                return reader.GetDouble(i);
            if (type == typeof(decimal))
                return reader.GetDecimal(i);
            if (type == typeof(DateTime))
                return reader.GetDateTime(i);
            return value;
        }

        private static string Quote(string name)
        {
            // Doubles inner quotes, so the name my"tab becomes "my""tab".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
