using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Provides the base type to use for constructing timeout status channels for a given stream. Timeout status
    /// channels correspond to a set of status flags that provide information about the status of timeouts in IDecodeStreams.
    /// This class's <see cref="Update"/> method can be used to reset the flag channel values in all updated DecodeStreams.
    /// When all flag channels over all decode streams are 'false', then it is guaranteed that there are no nodes timing out
    /// and the status channels can then future aggregate status results from any later timeouts.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class TimeoutStatusChannelFactory
    {
        /// <summary>
        /// Resets Timeout Status channels over all input streams.
        /// </summary>
        /// <param name="streams">The streams.</param>
        /// <exception cref="ArgumentNullException"><paramref name="streams"/>is <strong>null</strong>.</exception>
        public abstract void Update(IEnumerable<IOStream> streams);

        /// <summary>
        /// When implemented in a derived class, gets a value that represents the type of stream supported by this factory.
        /// </summary>
        public abstract Guid FactoryType { get; }
    }

    /// <summary>
    /// The CAN version. Resets Timeout channels on CAN stream DecodeStreams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class CanTimeoutStatusChannelFactory : TimeoutStatusChannelFactory
    {
        /// <summary>
        /// Instance object to call the Update method on.
        /// </summary>
        private readonly object m_instance;

        /// <summary>
        /// Method that will update the streams.
        /// </summary>
        private readonly MethodInfo m_updateMethod;

        /// <summary>
        /// Initializes a new instance of the <see cref="CanTimeoutStatusChannelFactory"/> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="updateMethod">The update method.</param>
        public CanTimeoutStatusChannelFactory(object instance, MethodInfo updateMethod)
        {
            m_instance = instance;
            m_updateMethod = updateMethod;
        }

        /// <summary>
        /// Resets timeout status channels over all CAN decode streams.
        /// </summary>
        /// <param name="streams">The streams.</param>
        /// <exception cref="ArgumentNullException"><paramref name="streams"/>is <strong>null</strong>.</exception>
        public override void Update(IEnumerable<IOStream> streams)
        {
            if (streams == null) { throw new ArgumentNullException("streams"); }

            // The update is made by reflection, so any exception the target throws arrives wrapped
            // in a TargetInvocationException. The streams are passed as one argument, and they are
            // not filtered here before the call.
            m_updateMethod.Invoke(m_instance, new object[] { streams });
        }

        /// <summary>
        /// Gets a value that represents the type of stream supported by this factory.
        /// </summary>
        public override Guid FactoryType
        {
            // The factory reports the same type identifier as the CAN decode stream factory, which
            // ties the two together.
            get { return CanDecodeStreamFactory.StreamType; }
        }
    }
}
