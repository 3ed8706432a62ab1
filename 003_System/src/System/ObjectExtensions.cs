/*
 * Adds a null test that can be called as an extension method on any reference.
 */
namespace System
{
    public static class ObjectExtensions
    {
        public static bool IsNotNull(this object source)
        {
            return source != null;
        }
    }
}
