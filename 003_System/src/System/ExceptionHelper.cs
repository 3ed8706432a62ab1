/*
 * Returns the message of the innermost exception in the InnerException chain, or null for a null
 * exception.
 */
using System;

namespace System
{
    public static class ExceptionHelper
    {
        public static string GetLastMessage(this Exception e)
        {
            if (e == null)
                return null;

            while (e.InnerException != null)
                e = e.InnerException;

            return e.Message;
        }
    }
}
