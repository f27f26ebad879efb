using System;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Asks event handlers whether a channel may be removed. A handler calls RetainChannel, and the
    /// raiser reads the internal ShouldRetain flag. MarshalByRefObject lets handlers in another
    /// AppDomain set the flag on this same instance.
    /// </summary>
    public class QueryRemoveChannelEventArgument : MarshalByRefObject
    {
        public ChannelIdentifier ChannelIdentifier
        {
            get;
            private set;
        }

        internal bool ShouldRetain
        {
            get;
            private set;
        }

        /// <summary>
        /// Nothing here clears the flag, so a single retaining handler is enough to keep the
        /// channel.
        /// </summary>
        public void RetainChannel()
        {
            ShouldRetain = true;
        }

        internal QueryRemoveChannelEventArgument(ChannelIdentifier identifier)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }

            ChannelIdentifier = identifier;
        }
    }
}
