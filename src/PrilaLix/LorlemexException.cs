using System;

namespace PrilaLix
{
    /// <summary>
    /// Carries a LorlemexExceptionType so callers can branch without parsing the message.
    /// </summary>
    public class LorlemexException : Exception
    {
        public LorlemexException(string message, LorlemexExceptionType type) : base(message)
        {
            this.ExeptionType = type;
        }

        public LorlemexExceptionType ExeptionType { get; }
    }
}
