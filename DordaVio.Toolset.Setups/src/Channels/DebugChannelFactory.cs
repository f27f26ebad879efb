namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset;
    using System;

    /// <summary>
    /// Defines a factory that creates debug channels, temporary channels that must
    /// be removed when the setup is closed.
    /// </summary>
    public abstract class DebugChannelFactory
    {
        /// <summary>
        /// The factory.
        /// </summary>
        private static DebugChannelFactory s_factory;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DebugChannelFactory"/> class.
        /// </summary>
        protected DebugChannelFactory()
        {
        }

        /// <summary>
        /// Registers the specified <see cref="DebugChannelFactory"/>.
        /// </summary>
        /// <param name="factory">The factory.</param>
        protected static void Register(DebugChannelFactory factory)
        {
            // Exactly one factory may be registered; a second Register call throws
            // NotSupportedException.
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
        /// Creates a temporary channel that is unmanaged.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="rate">The rate of the channel.</param>
        /// <returns>
        /// A channel that is unmanaged.
        /// </returns>
        public static Resource Create(string name, Quantity quantity, DataType dataType, int rate)
        {
            // The registration check comes before argument validation, so an unregistered factory
            // is reported even when the arguments are also invalid.
            if (s_factory == null)
            {
                throw new NotSupportedException();
            }

            // An empty name is rejected with ArgumentNullException, the same exception as a null
            // name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // The rate must be at least 1; zero and negative rates are rejected here before they
            // reach the implementation.
            if (rate <= 0)
            {
                throw new ArgumentOutOfRangeException("rate", "Rate must be greater than zero");
            }

            return s_factory.CreateChannel(name, quantity, dataType, rate);
        }

        /// <summary>
        /// Creates a temporary channel that is unmanaged.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="rate">The rate of the channel.</param>
        /// <returns>
        /// A channel that is unmanaged.
        /// </returns>
        public static Resource Create(string name, string userUnit, DataType dataType, int rate)
        {
            // This overload does the same checks in the same order as the Quantity overload;
            // userUnit itself is passed on without any check.
            if (s_factory == null)
            {
                throw new NotSupportedException();
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (rate <= 0)
            {
                throw new ArgumentOutOfRangeException("rate", "Rate must be greater than zero");
            }

            // The channel is described by a user unit string instead of a Quantity; everything
            // else matches the other overload.
            return s_factory.CreateChannel(name, userUnit, dataType, rate);
        }
        
        /// <summary>
        /// Creates a temporary channel that is unmanaged.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="rate">The rate of the channel.</param>
        /// <returns>
        /// A channel that is unmanaged.
        /// </returns>
        protected abstract Resource CreateChannel(string name, Quantity quantity, DataType dataType, int rate);

        /// <summary>
        /// Creates a temporary channel that is unmanaged.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="userUnit">The user unit.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="rate">The rate of the channel.</param>
        /// <returns>
        /// A channel that is unmanaged.
        /// </returns>
        protected abstract Resource CreateChannel(string name, string userUnit, DataType dataType, int rate);
    }
}
