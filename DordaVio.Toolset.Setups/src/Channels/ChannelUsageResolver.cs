namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.PropertyDatabases;
    using System;

    /// <summary>
    /// Defines a class that can find out whether a channel identifier is used by a setup.
    /// </summary>
    public abstract class ChannelUsageResolver
    {
        /// <summary>
        /// The factory.
        /// </summary>
        private static ChannelUsageResolver s_factory;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelUsageResolver"/> class.
        /// </summary>
        protected ChannelUsageResolver()
        {
        }

        /// <summary>
        /// Registers the specified <see cref="ChannelUsageResolver"/>.
        /// </summary>
        /// <param name="factory">The factory.</param>
        protected static void Register(ChannelUsageResolver factory)
        {
            // The resolver is a process-wide singleton; registering a second one throws
            // NotSupportedException instead of replacing the first.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (s_factory != null)
            {
                throw new NotSupportedException();
            }

            s_factory = factory;
        }

        /// <summary>
        /// Determines whether the channel is in use by a setup.
        /// </summary>
        /// <param name="setup">The setup.</param>
        /// <param name="identifier">The channel identifier.</param>
        /// <returns>
        /// A value indicating whether the specified channel is used by the setup.
        /// </returns>
        public static bool ChannelInUse(ISetup setup, ChannelIdentifier identifier)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }

            // Without a registered resolver every query throws, and that includes the channel
            // removal checks made by ChannelDatabaseHelper.
            if (s_factory == null)
            {
                throw new NotSupportedException();
            }

            // The arguments have already been checked for null here, so implementations may rely
            // on both being set.
            return s_factory.ChannelIsInUse(setup, identifier);
        }
        
        /// <summary>
        /// Determines whether the channel is in use by a setup.
        /// </summary>
        /// <param name="setup">The setup.</param>
        /// <param name="identifier">The identifier.</param>
        /// <returns>A value indicating whether the specified channel is used by the setup.</returns>
        protected abstract bool ChannelIsInUse(ISetup setup, ChannelIdentifier identifier);
    }
}
