/*
 * Maps between SQLite column type names and .NET types in both directions, with unrecognised names
 * or types falling back to string or TEXT.
 */
namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    public static class SQLiteTypeHelper
    {
        public static System.Type GetRealType(string type)
        {
            // Upper-casing makes the match case-insensitive; a null name falls through to string.
            type = type?.ToUpper();
            // INT and INTEGER are kept apart, so int maps back to int and long to long, while
            // bool, byte and short do not come back as their own types.
            if (type == "INT")
                return typeof(int);
            if (type == "INTEGER")
                return typeof(long);
            if (type == "REAL")
                return typeof(double);
            // Any name starting with DECIMAL, such as the DECIMAL(10, 5) produced below, maps back
            // to decimal.
            if (type != null && type.StartsWith("DECIMAL"))
                return typeof(decimal);
            if (type == "DATETIME")
                return typeof(System.DateTime);
            if (type == "BLOB")
                return typeof(byte[]);
            return typeof(string);
        }

        public static string GetSQLiteType(System.Type type)
        {
            if (type == typeof(bool))
                return "INT";
            if (type == typeof(System.DateTime))
                return "DATETIME";
            if (type == typeof(char))
                return "TEXT";
            if (type == typeof(string))
                return "TEXT";
            if (type == typeof(byte))
                return "INT";
            if (type == typeof(short))
                return "INTEGER";
            if (type == typeof(int))
                return "INT";
            if (type == typeof(long))
                return "INTEGER";
            if (type == typeof(float))
                return "REAL";
            if (type == typeof(double))
                return "REAL";
            if (type == typeof(decimal))
                return "DECIMAL(10, 5)";
            // Only byte arrays become BLOB; other arrays are stored as TEXT.
            if (type.IsArray)
            {
                if (type.GetElementType() == typeof(byte))
                    return "BLOB";
            }
            return "TEXT";
        }
    }
}
