/*
 * Represents one selectable sample rate as display text plus an optional numeric rate, and
 * provides three shared sentinel entries (Off, None, ChannelMaximum) that carry text only.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ViewModels
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [DebuggerDisplay("{Text}")]
    public class RateViewModel : IEquatable<RateViewModel>
    {
        /// <summary>
        /// These sentinels are single shared instances whose Rate stays null, so IsHighSpeed is
        /// false for them and Equals tells them apart by Text alone.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly RateViewModel Off = new RateViewModel { Text = Properties.Resources.OffRate };

        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly RateViewModel None = new RateViewModel { Text = Properties.Resources.NoneRate };

        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly RateViewModel ChannelMaximum = new RateViewModel { Text = Properties.Resources.ChannelMaximum };

        public string Text { get; set; }
        public int? Rate { get; set; }
        /// <summary>
        /// A null Rate makes the lifted comparison false; otherwise this is true only when Rate
        /// strictly exceeds the channel limit.
        /// </summary>
        public bool IsHighSpeed { get { return this.Rate > ChannelRequirement.MaximumAllowedSynchronousRate; } }

        public bool Equals(RateViewModel other)
        {
            if (other == null) { return false; }
            return this.Text == other.Text
                && this.Rate == other.Rate
                && this.IsHighSpeed == other.IsHighSpeed;
        }
    }
}
