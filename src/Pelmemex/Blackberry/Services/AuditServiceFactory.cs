using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Repositories;
using System;
using AuthenticationLibrary.Session;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Builds an AuditService, or null when no one is signed in.
    /// </summary>
    public sealed class AuditServiceFactory : IAuditServiceFactory
    {
        private readonly AuditRepository _auditRepository;
        private readonly EFContext _efContext;
        private readonly SigningServiceFactory _signingServiceFactory;
        private readonly IUserSession _userSession;

        public AuditServiceFactory(AuditRepository auditRepository, 
                                    EFContext efContext, 
                                    SigningServiceFactory signingServiceFactory, 
                                    IUserSession userSession)
        {
            _auditRepository = auditRepository;
            _efContext = efContext;
            _signingServiceFactory = signingServiceFactory;
            _userSession = userSession;
        }

        public AuditService Create()
        {
            SigningService sigService = _signingServiceFactory.Create();
            // A missing signing service while a user is signed in is an error. The database check
            // decides which message is thrown.
            if (sigService == null && _userSession != null && _userSession.IsAuthenticated)
            {
                if(!_efContext.Database.CanConnect())
                {
                    throw new Exception("Connection Error: Can not connect to database. Check connection or contact your database admin!");
                }

                throw new Exception("Audit service unavailable due to missing dependencies. Check that the database is available.");
            }
            // figured out that because we set authentication to false on the _userSession sometimes we get into this. We dont need to initialize
            // the audit if there is no one logged in so we can return null.
            else if(sigService == null)
            {
                return null;
            }

            return new AuditService(_auditRepository, _efContext, sigService, _userSession);
        }
    }
}
