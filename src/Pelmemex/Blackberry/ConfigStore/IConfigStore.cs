/*
 * Loads, holds and saves a configuration object and tracks a failure flag.
 */
namespace Pelmemex.Blackberry.ConfigStore
{
    public interface IConfigStore<T>
    {
        T Data { get; }
        T Load();
        void Store();
        bool HasFailure { get; }
        void ClearFailure();
    }
}
