namespace DordaVio.Toolset
{
    /// <summary>
    /// Describes a channel that a watch service makes available, across AppDomain boundaries.
    /// </summary>
    public interface IChannelInformation : IMarshalByRefObject
    {
        /// <summary>
        /// Gets the channel name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the quantity of the channel's values.
        /// </summary>
        Quantity Quantity { get; }

        /// <summary>
        /// Gets the unit text used when the quantity is <see cref="Quantity.None"/>.
        /// </summary>
        string UserUnit { get; }

        /// <summary>
        /// Gets a value indicating whether the channel is a diagnostic channel.
        /// </summary>
        bool IsDiagnostic { get; }

        /// <summary>
        /// Gets a value indicating whether the channel is hidden.
        /// </summary>
        bool IsHidden { get; }
    }
}
