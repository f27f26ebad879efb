namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.PropertyDatabases;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines a factory that creates <see cref="ChannelIdentifier"/>'s from a setup.
    /// </summary>
    public abstract class ChannelIdentifierFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelIdentifierFactory"/> class.
        /// </summary>
        protected ChannelIdentifierFactory()
        {
        }

        /// <summary>
        /// Registers the specified <see cref="ChannelIdentifierFactory"/>.
        /// </summary>
        /// <param name="factory">The factory instance.</param>
        protected static void Register(ChannelIdentifierFactory factory)
        {
            // Only one factory may be registered per app domain, and it cannot be replaced; a
            // second call throws.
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
        /// Creates <see cref="ChannelIdentifier"/>'s from a <see cref="ISetup"/>.
        /// </summary>
        /// <param name="setup">The setup</param>
        /// <returns>A <see cref="IEnumerable{T}"/> containing the <see cref="ChannelIdentifier"/>'s that are used by the specified setup.</returns>
        public static IEnumerable<ChannelIdentifier> Create(ISetup setup)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            // Callers fail with NotSupportedException until a concrete factory has called
            // Register.
            if (s_factory == null)
            {
                throw new NotSupportedException();
            }

            // How the identifiers are enumerated, and whether lazily, depends entirely on the
            // registered factory.
            return s_factory.CreateIdentifiers(setup);
        }

        /// <summary>
        /// The factory.
        /// </summary>
        private static ChannelIdentifierFactory s_factory;

        /// <summary>
        /// Implements the creation of <see cref="ChannelIdentifier"/>'s from a setup.
        /// </summary>
        /// <param name="setup">The setup.</param>
        /// <returns>A <see cref="IEnumerable{T}"/> containing the <see cref="ChannelIdentifier"/>'s that are used by the specified setup.</returns>
        protected abstract IEnumerable<ChannelIdentifier> CreateIdentifiers(ISetup setup);
    }
}
