using System;

namespace Pelmemex.Blackberry
{
    // Thrown if Blackberry input is malformed.
    public class BBInputException : Exception
    {
        public BBInputException(string message) : base(message) { }
    }

    /// <summary>
    /// AuditCriticalException derives from this, so a catch for AuditException also catches the
    /// critical form.
    /// </summary>
    public class AuditException : Exception
    {
        public AuditException(string message) : base(message) { }
        public AuditException(string message, Exception innerException) : base(message, innerException) { }
    }

    // Separate exception type so the UI can handle critical audit failures differently.
    public class AuditCriticalException : AuditException
    {
        public AuditCriticalException(string message) : base(message) { }
        public AuditCriticalException(string message, Exception innerException) : base(message, innerException) { }
    }
}
