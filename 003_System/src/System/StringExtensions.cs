/*
 * Adds string comparisons that ignore case under the invariant culture and accept null.
 */
namespace System
{
    public static class StringExtensions
    {
        /// <summary>
        /// A null toCheck is treated as empty, and IndexOf returns 0 for an empty string, so the
        /// result is then true.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            toCheck = toCheck ?? "";
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static bool EqualsIgnoreCase(this string source, string other)
        {
            if (source == null)
                return other == null;

            return source.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Null and empty count as the same value, so null and "" compare equal; other strings
        /// follow the invariant ignore-case rule.
        /// </summary>
        public static bool EqualsNullOrEmpty(this string source, string other)
        {
            if (string.IsNullOrEmpty(source))
                return string.IsNullOrEmpty(other);

            return source.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A null source matches only a null inner. A null inner with a non-null source returns
        /// true through the empty-string rule in Contains.
        /// </summary>
        public static bool ContainsIgnoreCase(this string source, string inner)
        {
            if (source == null)
                return inner == null;

            return source.Contains(inner, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsNullOrEmpty(this string source)
        {
            return string.IsNullOrEmpty(source);
        }

        public static bool IsNotNullOrEmpty(this string source)
        {
            return string.IsNullOrEmpty(source) == false;
        }
    }
}
