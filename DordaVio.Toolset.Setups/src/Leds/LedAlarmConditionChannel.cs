/*
 * Builds an internal LED condition channel for one alarm key and turns it into a boolean
 * evaluation tree. The constructor stores the alarm and records it as the key of a hidden
 * requirement. GetEvaluationTree looks the alarm up in the setup's compilation cache, resolves its
 * status channel, and compares that channel against a constant. The channel is never persisted.
 */
using System;
using System.IO;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    ///   Represents a single alarm condition channel.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class LedAlarmConditionChannel : LedConditionChannel
    {
        /// <summary>
        /// Hidden requirement whose key is set only in the constructor, to this channel's alarm.
        /// </summary>
        private static readonly SmartProperty<AlarmRequirement, LedAlarmConditionChannel> s_inputRequirement = CreateHiddenProperty(new SmartPropertyData<LedAlarmConditionChannel, AlarmRequirement>());

        internal LedAlarmConditionChannel(LedConfigurationNode node, String name, AlarmKey alarm)
            : base(node, name)
        {
            this.Alarm = alarm;
            s_inputRequirement.SetValue(this, new AlarmRequirement(KeyValidation.None, FixedRequirements.None)
            {
                Key = alarm,
            });
        }

        #region Persistence

        protected override void Deserialize(BinaryReader reader)
        {
            // Throws just like the base class, so this channel is neither read nor written.
            throw new NotSupportedException();
        }

        protected override void Serialize(BinaryWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Alarm key given at construction; GetEvaluationTree uses it to index the alarm cache.
        /// </summary>
        internal AlarmKey Alarm { get; private set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree")]
        public override DordaVio.Calibration.MathNode GetEvaluationTree()
        {
            // Assumes the alarm exists in the compilation cache and its status channel resolves;
            // neither lookup is checked here.
            AlarmInformationCache cache = this.Setup.GetCompilationCache<AlarmInformationCache, AlarmKey>();
            AlarmInformation information = cache[this.Alarm];
            Channel channel = this.Setup.ResolveResource<Channel>(information.StatusChannel);

            // The leaf names the status channel and takes its type code from the resolved
            // channel's data type.
            var channelNode = new DordaVio.Calibration.ChannelNode()
            {
                Name = information.StatusChannel.Name, 
                DataType = channel.DataType.AsTypeCode()
            };

            // The condition evaluates true when the alarm's status channel equals zero.
            return new DordaVio.Calibration.BinaryNode(channelNode, new DordaVio.Calibration.ConstNode(0.0), DordaVio.Calibration.MathOperator.Equal);
        }
    }
}
