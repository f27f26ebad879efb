namespace DordaVio.Toolset
{
    /// <summary>
    /// A client of a watch service: the side that subscribes to channels by name.
    /// </summary>
    public interface IClientWatchService : IMarshalByRefObject
    {
    }
}
