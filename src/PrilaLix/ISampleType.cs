/*
 * Declares a sample type with an Id, which plate files store, and two names.
 */
namespace PrilaLix
{
    public interface ISampleType
    {
        int Id { get; }
        string Name { get; }
        string TypeName { get; }
    }
}
