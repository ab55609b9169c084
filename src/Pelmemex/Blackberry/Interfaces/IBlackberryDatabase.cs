/*
 * Looks up study data by id and reports whether any study is open.
 */
namespace Pelmemex.Blackberry.Interfaces
{
    public interface IBlackberryDatabase
    {
        IStudyData GetUserStudyData(string id);
        bool IsAnyStudyOpen();
    }
}
