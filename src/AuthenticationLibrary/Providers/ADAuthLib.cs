/*
 * Defines an internal provider class with an empty constructor and no state.
 */
namespace AuthenticationLibrary.Providers
{
    internal class ADAuthLib
    {
        public ADAuthLib()
        {
        }
    }
}
