namespace PrilaLix
{
    /// <summary>
    /// Marker interface of a run plate (<see cref="Plate"/>); no caller uses a member through it.
    /// </summary>
    public interface IPlate
    {
    }
}
