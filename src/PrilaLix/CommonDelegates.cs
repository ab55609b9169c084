/*
 * Builds audit-service checks: IsAuditServiceOnD is true while the getter returns non-null, and
 * IsAuditServiceDeleget is true for null.
 */
using System;

namespace PrilaLix
{
    public static class CommonDelegates
    {
        public static Func<bool> IsAuditServiceOnD(Func<object> auditServiceGetter)
        {
            return new Func<bool>(() => auditServiceGetter.Invoke() == null ? false : true);
        }


        public static Func<Object, bool> IsAuditServiceDeleget = new Func<Object, bool>((auditService) => { return auditService == null; });

    }
}
