
namespace DordaVio.Toolset.Shell.Watch
{
    /// <summary>
    /// Types of display mode to show in the watch channel.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(WatchResources))]
    public enum WatchChannelDisplayMode
    {
        /// <summary>
        /// A bar.  <see cref="Value"/> is 0 to 100% of <see cref="WatchChannel.MaximumValue"/>.
        /// </summary>
        Bar,
        /// <summary>
        /// An actual numeric value.  <see cref="Value"/> is the actual data from the device.
        /// </summary>
        Value,
    }
}

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Types of watch legacy entry list types.
    /// </summary>
    public enum LegacyWatchEntryListType
    {
        /// <summary>
        /// Includes Device Status, Battery Status and up to 36(car) and 42(msx) watch entries with default size and foreground color.
        /// </summary>
        Default,

        /// <summary>
        /// Includes Device Status, Battery Status, MSX Light Status and up to 42 watch entries with compact size and custom foreground colours.
        /// </summary>
        Compact
    }
}
