/*
 * Adds a message to the project's audit trail with the current UTC time and the given user, then
 * flags the project as modified.
 */
using PrilaLix;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using System;

namespace Pelmemex.Blackberry.Utils
{
    public static class HistoryLog
    {
        public static void LogMessage(Project project, User user, string message)
        {
            project.Audit(message, DateTime.UtcNow, user);
            project.IsModified = true;
        }
    }
}
