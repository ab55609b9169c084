/*
 * Defines a serializable exception type that only forwards an optional message and inner exception
 * to Exception.
 */
using System;

namespace AuthenticationLibrary.Providers
{
    [Serializable]
    public class PasswordException : Exception
    {
        public PasswordException() { }
        public PasswordException(string message)
            : base(message) { }
        public PasswordException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
