/*
 * Keeps one StudyData per id string and creates it on first request, with its own folder under the
 * system temp path. A single lock guards the dictionary for both lookup-or-create and the
 * open-study query.
 */
using AuthenticationLibrary.Session;
using Pelmemex.Blackberry.Interfaces;
using PrilaLix;
using PrilaLix.Common;
using PrilaLix.Interface;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.Data
{
    /// <summary>
    /// Implements both the Blackberry database interface and the study service interface over the
    /// same per-id dictionary.
    /// </summary>
    public class BlackberryUserDatabase : IBlackberryDatabase, DataModelAndInterfaces.ModelAndInterfaces.IStudyService
    {
        readonly Dictionary<string, IStudyData> userStudyData = new Dictionary<string, IStudyData>();
        readonly object locker = new object();



        private readonly IUserSession _userSession;
        public BlackberryUserDatabase(IUserSession userSession)
        {
            _userSession = userSession;
        }

        public Pelmemex.Blackberry.Interfaces.IStudyData GetUserStudyData(string id)
        {
            lock (locker)
            {
                if (!userStudyData.ContainsKey(id))
                {
                    // The temp folder is TempPath/BlackberryTemp/id. Later calls with the same id
                    // return this same instance.
                    userStudyData[id] = new StudyData(Path.Combine(Path.GetTempPath(), Path.Combine("BlackberryTemp", id)));
                }

                return userStudyData[id];
            }
        }

        public bool IsAnyStudyOpen()
        {
            // Reads the dictionary under the lock used by GetUserStudyData.
            lock (locker)
            {
                return userStudyData.Values.Any(item => item.CurrentProject != null);
            }
        }
    }

}
