/*
 * Together these two types run an LED condition that compares one channel's value against a
 * number. The info element keeps the user's source, comparison and value. Once initialized, its
 * UpdateChannel asks the configuration node for a matching condition channel, points its own
 * hidden requirement at that channel's name and initializes it. The channel keeps the input,
 * operator and converted value it was created with, and turns them into an evaluation tree when
 * asked. Every usage change reruns UpdateChannel, so the info's ConditionChannel is either a
 * channel for the current settings or null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;
using DordaVio.Toolset.Setups.Validators;
using ComponentModel = System.ComponentModel;

namespace DordaVio.Toolset.Setups.Leds {
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class LedChannelConditionChannel : LedConditionChannel {
        /// <summary>
        /// Hidden requirement set once in the constructor with the input key; nothing here changes
        /// it afterwards.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedChannelConditionChannel> s_inputRequirement = CreateHiddenProperty<ChannelRequirement, LedChannelConditionChannel>(new SmartPropertyData<LedChannelConditionChannel, ChannelRequirement>());

        /// <summary>
        /// Input, comparison and value have private setters and are set only here, so a channel
        /// with other settings must be a new instance.
        /// </summary>
        internal LedChannelConditionChannel(LedConfigurationNode node, string name, ChannelKey input, ChpComparisonOperand comparison, double value)
            : base(node, name) {
            Channel = input;
            Comparison = comparison;
            Value = value;
            // The input requirement is fixed at construction and asks for the maximum LED
            // execution rate.
            SetInput(input);
            var inputReq = new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { Key = input, PreferredRate = LedConfigurationNode.MaximumExecutionRate, };
            s_inputRequirement.SetValue(this, inputReq);
        }

        /// <summary>
        /// Both persistence methods throw NotSupportedException, so this type can be neither read
        /// from nor written to a stream.
        /// </summary>
        protected override void Deserialize(BinaryReader reader) {
            throw new NotSupportedException();
        }

        protected override void Serialize(BinaryWriter writer) {
            throw new NotSupportedException();
        }

        internal ChannelKey Channel {
            get;
            private set;
        }

        internal ChpComparisonOperand Comparison {
            get;
            private set;
        }

        internal double Value {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree")]
        public override MathNode GetEvaluationTree() {
            // The resolved channel is used only for its data type, which becomes the type code of
            // the channel node.
            var channel = Setup.ResolveResource<Channel>(Channel);
            var channelNode = new ChannelNode { Name = Channel.Name, DataType = channel.DataType.AsTypeCode(), };
            // Boolean comparisons ignore Value and always compare against 0.
            double comparedValue = Comparison.IsBooleanComparison() ? 0 : Value;
            // The tree holds the channel, the operator from Comparison, then the constant. For
            // example, a non-boolean comparison with Value 2.5 compares the channel's value
            // against 2.5.
            return new BinaryNode(channelNode, new ConstNode(comparedValue), Comparison.ToMathOperator());
        }
    }

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedChannelConditionInfo : ChannelConditionInfo, ILedConditionInfo {
        /// <summary>
        /// The key of this requirement names the condition channel, not the source, and is null
        /// whenever no condition channel exists.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedChannelConditionInfo> s_channelRequirement;

        static LedChannelConditionInfo() {
            s_channelRequirement = CreateHiddenProperty<ChannelRequirement, LedChannelConditionInfo>(new SmartPropertyData<LedChannelConditionInfo, ChannelRequirement> { ParticipateInUndo = false, });
        }

        internal LedChannelConditionInfo() {
            s_channelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }

        private LedChannelConditionChannel m_conditionChannel;

        protected override ChannelRequirement ProvideSourceRequirement() {
            // The quantity constraint applies so that the source's quantity can be checked against
            // the value's quantity.
            return new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { QuantityConstraintApplies = true };
        }

        LedConditionChannel ILedConditionInfo.ConditionChannel {
            get { return m_conditionChannel; }
        }

        /// <summary>
        /// Nothing happens before initialization. Afterwards a channel is obtained only when the
        /// condition is in use, enabled, required on the system and has a source.
        /// </summary>
        internal override void UpdateChannel() {
            if (HasBeenInitialized) {
                // Create and initialize channel as needed
                LedChannelConditionChannel channel = null;
                if (InUse && IsEnabled && Configuration.IsRequiredOnSystem) {
                    ChannelKey source = Source;
                    if (source != null) {
                        // The entered value is converted from its quantity's unit to the default
                        // unit, so the channel compares in default units. For example, 5 in a
                        // non-default unit becomes its default-unit equivalent.
                        double realValue = UnitsDatabase.Instance.Convert(Value.Contents, Value.Quantity, Value.Unit, Unit.Default);
                        var node = Configuration.Node;
                        // During undo or redo the last argument is false.
                        channel = node.GetChannelConditionChannel(source, Comparison, realValue, !Setup.IsPerformingUndoOrRedo);
                        if (channel != null) {
                            // The key is set before Initialize, so the requirement already names
                            // the channel while it initializes.
                            s_channelRequirement.GetValue(this).Key = new ChannelKey(channel.Name);
                            channel.Initialize();
                        }
                    }
                }

                // When any check fails, channel is still null here, so the earlier channel is
                // dropped rather than kept.
                m_conditionChannel = channel;

                // Fill in the ResourceRequirement
                if (channel == null) {
                    // If no channel was obtained the key is cleared, so the requirement names no
                    // channel.
                    s_channelRequirement.GetValue(this).Key = null;
                }
            }
        }

        protected override void OnUsageChanged(EventArgs e) {
            base.OnUsageChanged(e);
            // The channel is rebuilt after the base handling on every usage change, so it follows
            // InUse and IsEnabled.
            UpdateChannel();
        }

        protected override string GetUriTypeName() {
            return "LED Channel Condition Info";
        }
    }
}
