using System;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an interface for a channel setup entry.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IChannel : IResource, IHasDataType, IUserUnit
    {
        /// <summary>
        /// Gets the <see cref="SetupElement" /> that owns the <see cref="PreferredRate" />, or if this
        /// is that element, <c>null</c>.
        /// </summary>
        SetupElement ElementRequiringPreferredRate { get; }

        /// <summary>
        /// Gets the maximum high speed rate.
        /// </summary>
        /// <remarks>
        /// If <see cref="DataCollectionRateMode" /> is not applicable, returns <see cref="MaximumRate" />.
        /// </remarks>
        Int32 MaximumHighSpeedRate { get; }

        /// <summary>
        /// Gets the maximum allowed channel rate.
        /// </summary>
        /// <remarks>
        /// If there is no rate selection context, this will always return
        /// <see cref="Int32.MaxValue" />.
        /// </remarks>
        Int32 MaximumRate { get; }

        /// <summary>
        /// Gets the minimum preferred rate.
        /// </summary>
        Int32 MinimumPreferredRate { get; }

        /// <summary>
        /// Gets the minimum allowed channel rate.
        /// </summary>
        /// <remarks>
        /// If there is no rate selection context, or if the <see cref="PreferredRate" /> is ignored
        /// as requested by the context, this returns <see cref="Int32.MinValue" />.
        /// </remarks>
        Int32 MinimumRate { get; }

        /// <summary>
        /// Gets the preferred rate.
        /// </summary>
        /// <remarks>
        /// If there is no rate selection context this can be set to anything.
        /// If there IS a rate selection context, this affects the returned values of
        /// <see cref="MaximumRate" />, <see cref="MinimumRate" />, and <see cref="RateRange" />.
        /// </remarks>
        Int32 PreferredRate { get; }

        /// <summary>
        /// Occurs when the rates change.
        /// </summary>
        event EventHandler RatesChanged;
    }
}
