/*
 * An exception with a plain message or one built by string.Format.
 */
using System;

namespace Lanralin
{
    public class AceException : Exception
    {
        public AceException(string message) : base(message)
        {
        }

        public AceException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }
}
