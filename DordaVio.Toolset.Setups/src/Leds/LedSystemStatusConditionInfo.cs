using System;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// LED system status condition information.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class LedSystemStatusConditionInfo : SystemStatusConditionInfo, ILedConditionInfo
    {
        /// <summary>
        /// Replaced on every UpdateChannel call. It is null whenever the condition produces no
        /// channel.
        /// </summary>
        private LedSystemStatusConditionChannel m_conditionChannel;
        /// <summary>
        /// Kept out of undo because UpdateChannel recomputes the key after every change, including
        /// undo and redo.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedSystemStatusConditionInfo> s_channelRequirement =
            CreateHiddenProperty<ChannelRequirement, LedSystemStatusConditionInfo>( new SmartPropertyData<LedSystemStatusConditionInfo, ChannelRequirement>() { ParticipateInUndo = false } );

        /// <summary>
        /// Initializes a new instance of the <see cref="LedSystemStatusConditionInfo"/> class.
        /// </summary>
        internal LedSystemStatusConditionInfo()
        {
            // Starts with no key; UpdateChannel fills it in once a channel exists.
            s_channelRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
        }

        /// <summary>
        /// Provides a requirement for the source object.
        /// </summary>
        /// <returns>Source requirement</returns>
        protected override SystemStatusRequirement ProvideSourceRequirement()
        {
            return new SystemStatusRequirement( KeyValidation.None, FixedRequirements.None );
        }

        #region ILedConditionInfo Members

        /// <summary>
        /// Provides access to the underlying condition channel.
        /// </summary>
        LedConditionChannel ILedConditionInfo.ConditionChannel
        {
            get
            {
                return m_conditionChannel;
            }
        }

        /// <summary>
        /// Updates the channel on the LED configuration to match the condition.
        /// </summary>
        /// <remarks><para>Recreating the channel on the configuration makes sure that it exists. This is important for flow control - a child object only
        /// notifies its parent that it has changed upon property changed events. When an item is first added, the parent is notified to create the
        /// channel before this method is called. This means that undo/redo logic that attempt to reset the child object are handled properly. Undo/redo
        /// of adding and removing a child may not always restore the channel on the configuration,so our object will always prepare it for us.</para>
        /// </remarks>
        internal override void UpdateChannel()
        {
            // if the condition has not been initialized, we don't want to do anything.
            if (HasBeenInitialized)
            {
                // whether the channel is in use or not, we need to remove any existing channel to make sure that we're
                // up to date before we check to create a new one.
                LedSystemStatusConditionChannel newChannel = null;
                // A channel is only created when the condition is in use, enabled, and its
                // configuration is required on the system. Otherwise the stored channel is
                // cleared.
                if( InUse && IsEnabled && Configuration.IsRequiredOnSystem )
                {
                    var systemStatus = Source;
                    var state = State;

                    // A missing source or an empty state gives no channel.
                    if (systemStatus != null && !string.IsNullOrEmpty(state))
                    {
                        // The last argument is false while an undo or redo is running.
                        newChannel = Configuration.Node.GetSystemStatusConditionChannel( systemStatus, Test, state, !Setup.IsPerformingUndoOrRedo );

                        if( newChannel != null )
                        {
                            // The requirement follows the channel's name, so renaming or replacing
                            // the channel moves the requirement with it.
                            s_channelRequirement.GetValue( this ).Key = new ChannelKey( newChannel.Name );
                            newChannel.Initialize();
                        }
                    }
                }

                // Always overwritten, so a channel from an earlier call is dropped when the
                // conditions no longer hold.
                m_conditionChannel = newChannel;

                // if we don't have a channel, we want to set the channel requirement to null.
                if (newChannel == null)
                {
                    s_channelRequirement.GetValue( this ).Key = null;
                }
            }
        }

        #endregion
    
        /// <summary>
        /// Raises the <see cref="ModuleSetupElement.UsageChanged"/> event.
        /// </summary>
        /// <param name="e">The event data</param>
        protected override void OnUsageChanged( EventArgs e )
        {
            base.OnUsageChanged(e);
            // A change in usage can add or drop the channel, so it is rebuilt here.
            UpdateChannel();
        }

        /// <summary>
        /// Provides the URI name
        /// </summary>
        /// <returns>Common name of the URI</returns>
        protected override string GetUriTypeName()
        {
            // A fixed string, not taken from the resources.
            return "LED System Status Condition Info";
        }
    }
}
