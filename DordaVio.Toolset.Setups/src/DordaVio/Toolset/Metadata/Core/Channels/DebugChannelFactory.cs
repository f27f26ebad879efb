namespace DordaVio.Toolset.Metadata.Core.Channels
{
    using System;
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Factory for building DebugChannel objects.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class DebugChannelFactory : DordaVio.Toolset.Setups.Channels.DebugChannelFactory
    {
        #region +  Constructors  +

        /// <summary>
        /// Initializes a new instance of the DebugChannelFactory class.
        /// </summary>
        private DebugChannelFactory()
        {}

        /// <summary>
        /// Registers an instance of this factory.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Handled when the setup is loaded")]
        public static void Register()
        {
            // The one-argument Register call resolves to the inherited overload that takes a
            // factory instance. Because the constructor is private, this is the only place an
            // instance is made.
            DebugChannelFactory.Register(new DebugChannelFactory());
        }

        #endregion

        #region +  Methods  +



        /// <summary>
        /// Creates a new DebugChannel using the supplied values.
        /// </summary>
        /// <param name="name">The new channel's name.</param>
        /// <param name="quantity">The new channel's quantity.</param>
        /// <param name="dataType">The new channel's data type.</param>
        /// <param name="rate">The new channel's rate.</param>
        /// <returns>The new DebugChannel.</returns>
        /// <exception cref="ArgumentNullException">name is a null reference.</exception>
        protected override Resource CreateChannel(string name, Quantity quantity, DataType dataType, int rate)
        {
            // Empty names are rejected as well as null, and the check runs before any channel
            // object is built.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            // The type is fully qualified because the Setups.Channels namespace is not imported in
            // this file.
            return new DordaVio.Toolset.Setups.Channels.DebugChannel(name, quantity, dataType, rate);
        }

        /// <summary>
        /// Creates a new DebugChannel using the supplied values.
        /// </summary>
        /// <param name="name">The new channel's name.</param>
        /// <param name="userUnit">The new channel's display units.</param>
        /// <param name="dataType">The new channel's data type.</param>
        /// <param name="rate">The new channel's rate.</param>
        /// <returns>The new DebugChannel.</returns>
        /// <exception cref="ArgumentNullException">name is a null reference.</exception>
        protected override Resource CreateChannel(string name, string userUnit, DataType dataType, int rate)
        {
            // This is the same check as in the quantity overload, so an empty name fails here
            // before construction.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            // This builds the channel from display units instead of a quantity, and its rate is
            // pinned the same way.
            return new DordaVio.Toolset.Setups.Channels.DebugChannel(name, userUnit, dataType, rate);
        }

        #endregion
    }
}
