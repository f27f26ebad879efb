/*
 * Exposes a debug channel's rate as text and a parenthesised quantity or user-unit label for
 * display.
 */
using System;
using DordaVio.Toolset.Setups.Channels;
using Formatting = System.Globalization;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ChannelView")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DebugChannelViewModel : ViewModelBase {
        internal DebugChannelViewModel(DebugChannel channel) : base(channel) {
            Channel = channel;
        }
        public DebugChannel Channel {
            get;
            private set;
        }
        public string Rate {
            get {
                return RatesText.ConvertRateToText(Channel.Rate);
            }
        }

        public string QuantityOrUnit {
            get {
                // User quantities show the channel's own user unit; all others show the database's
                // description of the quantity.
                string quantityOrUnit = Channel.Quantity != Quantity.User ?
                    UnitsDatabase.Instance.QuantityDesc(Channel.Quantity) :
                    Channel.UserUnit;

                // An empty or null label returns an empty string rather than "()".
                if(string.IsNullOrEmpty(quantityOrUnit)) { return string.Empty; }

                return string.Format(Formatting.CultureInfo.CurrentCulture, "({0})", quantityOrUnit);
            }
        }
    }
}
