/*
 * Defines a login session that holds a current user and a status.
 */
using Pelmemex.Blackberry.Services;

namespace AuthenticationLibrary.Session
{
    public interface IUserSession
    {
        /// <summary>
        /// Both a non-null user and Authenticated status are required.
        /// </summary>
        bool IsAuthenticated => CurrentUser != null && Status == Status.Authenticated;
        IP11User? CurrentUser { get; set; }
        Status Status { get; set; }
        void LogOut();
        void LogIn(IP11User user);
    }

    public enum Status
    {
        Authenticated,
        NotAuthenticated
    }
}
