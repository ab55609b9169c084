using System;

namespace Pelmemex.Blackberry.Services
{
    public interface IAuditService
    {
        /// <summary>Adds an audit data entry to the database</summary>
        bool P11LogAuditData(AuditEntry entry);

        /// <summary>
        /// The main way to use the Audit Log. Performs an operation bracketed by a BEGIN and a DONE audit event,
        /// or an ERROR if an exception is thrown.
        /// </summary>
        /// <typeparam name="T">The type of the return value of the bracketed action</typeparam>
        /// <param name="entry">The AuditEntry template to be used during the execution of the action</param>
        /// <param name="action">The action being performed</param>
        /// <param name="errorAction">Alternative action to perform if there's an error.</param>
        /// <returns>The return value of the action</returns>
        T Execute<T>(AuditEntry entry, Func<T>? action = null, Action? errorAction = null);

        /// <summary>
        /// The main way to use the Audit Log. Performs an operation bracketed by a BEGIN and a DONE audit event,
        /// or an ERROR if an exception is thrown.
        /// </summary>
        /// <typeparam name="T">The type of the return value of the bracketed action</typeparam>
        /// <param name="entry">The AuditEntry template to be used during the execution of the action</param>
        /// <param name="action">The action being performed</param>
        /// <param name="errorAction">Alternative action to perform if there's an error.</param>
        /// <returns>The return value of the action</returns>
        T ExecuteSave<T>(AuditEntry entry, Func<T>? action = null, Action? errorAction = null);

        /// <summary>
        /// Get the version of the database that was last saved for the given Study.
        /// <para />
        /// Used by the 'Undo Changes' command.
        /// </summary>
        /// <param name="studyGuid">The identifier of the study</param>
        /// <returns>The version of the database or null if it has never been saved.</returns>
        int? GetSaveVersion(Guid studyGuid);

        /// <summary>
        /// Similar to <see cref="Execute{T}(AuditEntry, Func{T}, Action)"/>, but writes a DONE log message with a custom message as provided to
        /// the method.
        /// </summary>
        /// <typeparam name="T">The type of the return value of the bracketed action</typeparam>
        /// <param name="auditEntry">The AuditEntry template to be used during the execution of the action</param>
        /// <param name="action">The action being performed</param>
        /// <param name="errorAction">Alternative action to perform if there's an error.</param>
        /// <param name="logDoneMessage">Format the "Done:" section of the message</param>
        /// <returns>The return value of the action</returns>
        T ExecuteWithDoneLogMessage<T>(AuditEntry auditEntry, Func<T> action, Action? errorAction, string logDoneMessage);
    }
}
