/*
 * Declares one query telling callers whether any study is open.
 */
namespace DataModelAndInterfaces.ModelAndInterfaces
{
    public interface IStudyService
    {
        bool IsAnyStudyOpen();
    }
}
