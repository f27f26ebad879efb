namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Delgate for receivers of a <see cref="IChannelDatabase.QueryRemoval"/> event.
    /// </summary>
    public delegate void QueryRemoveChannelEventHandler(object sender, QueryRemoveChannelEventArgument args);
}
