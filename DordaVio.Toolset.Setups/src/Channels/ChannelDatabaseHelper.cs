namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.PropertyDatabases;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Implements a helper singleton to untangle the interaction between <see cref="Setup"/> and <see cref="ChannelDatabase"/>.
    /// </summary>
    public class ChannelDatabaseHelper : MarshalByRefObject
    {
        /// <summary>
        /// The instance in each application domain.
        /// </summary>
        private static ChannelDatabaseHelper s_instanceInEachAppDomain;

        /// <summary>
        /// The setups.
        /// </summary>
        private List<WeakReference> m_setups = new List<WeakReference>();

        /// <summary>
        /// Prevents a default instance of the <see cref="ChannelDatabaseHelper"/> class from being created.
        /// </summary>
        private ChannelDatabaseHelper()
        {
            // The handler stays subscribed for the life of the app domain, and that subscription
            // keeps the helper alive; the setups themselves are held only through weak references.
            MetadataContext.Current.ChannelDatabase.QueryRemoval += this.ChannelDatabase_QueryRemoval;

            // The return value is discarded; remoting calls the override itself, and it returns
            // null so the singleton is never leased out.
            this.InitializeLifetimeService();
        }

        /// <summary>
        /// Initializes the lifetime service.
        /// By returning null the lifetime of this singleton will be directly determined
        /// by the AppDomain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease means remoting never disconnects this object, so it lives as long as
            // its app domain.
            return null;
        }

        /// <summary>
        /// Ensures that the <paramref name="setup"/> is queried whether a <see cref="Resource"/> may be removed from the <see cref="ChannelDatabase"/>.
        /// </summary>
        /// <param name="setup">The setup.</param>
        public static void EnsureSetupIsBeingQueriedOnChannelRemoval(Setup setup)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            // The instance is created lazily on first registration without a lock, so this is
            // expected to be called from a single thread.
            if (s_instanceInEachAppDomain == null)
            {
                s_instanceInEachAppDomain = new ChannelDatabaseHelper();
            }

            s_instanceInEachAppDomain.RegisterCore(setup);
        }

        /// <summary>
        /// Registers the <see cref="Setup"/> instance.
        /// </summary>
        /// <param name="setup">The setup.</param>
        private void RegisterCore(Setup setup)
        {
            // The list is searched by reference; a setup that is already registered is not added a
            // second time.
            bool isRegistered = false;
            foreach (var entry in this.m_setups)
            {
                if (entry.IsAlive)
                {
                    Setup regSetup = (Setup)entry.Target;
                    if (setup == regSetup)
                    {
                        isRegistered = true;
                    }
                }
            }

            if (!isRegistered)
            {
                this.m_setups.Add(new WeakReference(setup));
            }
        }

        /// <summary>
        /// Handles the QueryRemoval event of the ChannelDatabase control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="PropertyDatabases.QueryRemoveChannelEventArgument"/> instance containing the event data.</param>
        private void ChannelDatabase_QueryRemoval(object sender, QueryRemoveChannelEventArgument args)
        {
            // Gathers the entries that are removed from m_setups once the loop ends.
            List<WeakReference> setupsToRemove = new List<WeakReference>();

            foreach (var entry in this.m_setups)
            {
                if (entry.IsAlive)
                {
                    Setup setup = (Setup)entry.Target;
                    if (!setup.IsDisposed)
                    {
                        // The question goes to the registered ChannelUsageResolver; if none is
                        // registered, NotSupportedException is thrown from inside this event
                        // handler.
                        bool channelIsInUse = ChannelUsageResolver.ChannelInUse(setup, args.ChannelIdentifier);
                        if (channelIsInUse)
                        {
                            // One setup that uses the channel is enough to keep it, so the loop
                            // stops there and the remaining entries are neither checked nor
                            // pruned.
                            args.RetainChannel();
                            break;
                        }
                    }
                    else
                    {
                        setupsToRemove.Add(entry);
                    }
                }
                else
                {
                    setupsToRemove.Add(entry);
                }
            }

            foreach (var entry in setupsToRemove)
            {
                this.m_setups.Remove(entry);
            }
        }
    }
}
