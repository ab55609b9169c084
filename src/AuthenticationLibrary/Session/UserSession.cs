using Pelmemex.Blackberry.Services;
using System.Linq;

namespace AuthenticationLibrary.Session
{
    public class UserSession : IUserSession
    {
        public IP11User CurrentUser { get; set; }
        public Status Status { get; set; }

        public UserSession()
        {
            Status = Status.NotAuthenticated;
        }


        /// <summary>
        /// Clears all data from the user
        /// </summary>
        public void LogOut()
        {
            Status = Status.NotAuthenticated;
            CurrentUser = null;
        }

        /// <summary>
        /// Sets the CurrentUser and Status
        /// </summary>
        /// <param name="user">user to be set</param>
        public void LogIn(IP11User user)
        {
            CurrentUser = user;
            Status = Status.Authenticated;
        }
    }
}
