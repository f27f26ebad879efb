/*
 * Provides an alarm-sourced LED condition that obtains its condition channel from the
 * configuration's node and publishes that channel's key through a hidden channel requirement.
 * UpdateChannel does nothing before initialization. It looks up a channel only when the condition
 * is in use, is enabled and its configuration is required on the system, and it clears the key in
 * every other case. The channel found is exposed through ILedConditionInfo.ConditionChannel.
 */
using System;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    ///   Represents an alarm condition for an LED.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedAlarmConditionInfo : AlarmConditionInfo, ILedConditionInfo
    {
        /// <summary>
        /// This hidden requirement carries the key of the channel this condition reads. It is
        /// excluded from undo because UpdateChannel recomputes it.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedAlarmConditionInfo> s_channelRequirement = CreateHiddenProperty(new SmartPropertyData<LedAlarmConditionInfo, ChannelRequirement>()
        {
            ParticipateInUndo = false
        });

        private LedAlarmConditionChannel m_conditionChannel;
        
        internal LedAlarmConditionInfo()
        {
            // The requirement starts with no key, no key validation and no fixed requirements.
            s_channelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }

        protected override AlarmRequirement ProvideSourceRequirement()
        {
            return new AlarmRequirement();
        }

        LedConditionChannel ILedConditionInfo.ConditionChannel
        {
            get
            {
                return m_conditionChannel;
            }
        }

        internal override void UpdateChannel()
        {
            // Before initialization the configuration and node may not be ready, so no channel is
            // looked up.
            if (!this.HasBeenInitialized)
            {
                return;
            }

            LedAlarmConditionChannel conditionChannel = null;
            if (this.InUse 
                && this.IsEnabled
                && this.Configuration.IsRequiredOnSystem)
            {
                AlarmKey alarm = this.Source;
                if (alarm != null)
                {
                    // The second argument is false while the setup is performing undo or redo, and
                    // true otherwise.
                    conditionChannel = this.Configuration.Node.GetAlarmConditionChannel(alarm, !this.Setup.IsPerformingUndoOrRedo);
                    if (conditionChannel != null)
                    {
                        // The requirement points at the channel by its name.
                        ChannelKey channel = new ChannelKey(conditionChannel.Name);
                        s_channelRequirement.GetValue(this).Key = channel;
                        // This marks the channel as present in the node, which allows it to remove
                        // itself later when unused.
                        conditionChannel.Initialize();
                    }
                }
            }

            // Any failed branch (not in use, disabled, not required, no alarm or no channel)
            // leaves the field null and the requirement key cleared below.
            m_conditionChannel = conditionChannel;
            if (conditionChannel == null)
            {
                s_channelRequirement.GetValue(this).Key = null;
            }
        }

        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);
            // A usage change can switch the in-use test above, so the channel is reevaluated after
            // the base handling.
            this.UpdateChannel();
        }

        protected override string GetUriTypeName()
        {
            return "LED Alarm Condition Info";
        }
    }
}
