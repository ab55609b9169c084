namespace Pelmemex.Blackberry.ConfigStore
{
    /// <summary>
    /// Maps a configuration object to and from its stored representation.
    /// </summary>
    public interface IConfigMapper<T, DTO>
    {
        /// <summary>
        /// Fills an existing cfg in place, so values the DTO leaves out can survive.
        /// </summary>
        void FromStore(DTO dto, T cfg);
        DTO ToStore(T cfg);
    }
}
