namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Constants;
    using Channels;
    using Metadata;
    using DordaVio.Toolset.Setups.LookupTables;
    
    /// <summary>
    /// This class provides names of available resources.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class AvailableResourceNamesProvider
    {
        /// <summary>
        /// Gets or sets the active setup.
        /// </summary>
        /// <value>
        /// The active setup.
        /// </value>
        public Setup Setup { get; set; }

        /// <summary>
        /// Gets the channel names.
        /// </summary>
        /// <value>
        /// The channel names.
        /// </value>
        public IEnumerable<ChannelKey> Channels
        {
            // Without a setup, an empty list is returned, so completion lists never see null.
            get { return (null == this.Setup) ? Enumerable.Empty<ChannelKey>() : this.Setup.GetResolvableResourceKeys<ChannelKey>(); }
        }

        /// <summary>
        /// Gets the constant names.
        /// </summary>
        /// <value>
        /// The constant names.
        /// </value>
        public IEnumerable<ConstantKey> Constants
        {
            // Empty when no setup is active, which keeps callers free of null checks.
            get { return (null == this.Setup) ? Enumerable.Empty<ConstantKey>() : this.Setup.GetResolvableResourceKeys<ConstantKey>(); }
        }

        /// <summary>
        /// Gets the lookup-tables names.
        /// </summary>
        /// <value>
        /// The lookup-tables names.
        /// </value>
        public IEnumerable<LookupTableKey> LookupTables
        {
            // Same rule as Channels: empty without a setup, otherwise only keys the setup can
            // resolve.
            get { return (null == this.Setup) ? Enumerable.Empty<LookupTableKey>() : this.Setup.GetResolvableResourceKeys<LookupTableKey>(); }
        }
    }
}
