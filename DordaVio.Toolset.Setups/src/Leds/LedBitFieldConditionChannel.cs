/*
 * Models an LED condition that tests one named entry of a bit field on a bit-field channel.
 * LedBitFieldConditionChannel builds the evaluation tree: it masks the channel value with the bit
 * field's mask, then compares the result with the entry's value using the operator chosen by the
 * test. LedBitFieldConditionInfo decides whether such a channel is needed, obtains it from the
 * configuration node and initializes it. It also points its hidden channel requirement at that
 * channel's name, or clears the key when there is no channel. Every usage change re-runs that
 * update.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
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
    internal sealed class LedBitFieldConditionChannel : LedConditionChannel {
        /// <summary>
        /// Both hidden properties are keyed on the same input channel: one asks for it at the
        /// node's maximum execution rate, the other is a bit-field-channel requirement on the same
        /// key.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedBitFieldConditionChannel> s_inputRequirement = CreateHiddenProperty<ChannelRequirement, LedBitFieldConditionChannel>(new SmartPropertyData<LedBitFieldConditionChannel, ChannelRequirement>());
        private static readonly SmartProperty<BitFieldChannelRequirement, LedBitFieldConditionChannel> s_bitFieldChannelRequirement = CreateHiddenProperty<BitFieldChannelRequirement, LedBitFieldConditionChannel>(new SmartPropertyData<LedBitFieldConditionChannel, BitFieldChannelRequirement>());

        internal LedBitFieldConditionChannel(LedConfigurationNode node, string name, ChannelKey input, ConditionTest test, string bitField, string bitFieldEntry)
            : base(node, name) {
            Channel = input;
            Test = test;
            BitField = bitField;
            BitFieldEntry = bitFieldEntry;
            SetInput(input);
            var inputReq = new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { Key = input, PreferredRate = LedConfigurationNode.MaximumExecutionRate, };
            s_inputRequirement.SetValue(this, inputReq);
            s_bitFieldChannelRequirement.SetValue(this, new BitFieldChannelRequirement(KeyValidation.None, FixedRequirements.None) { Key = input, });
        }

        protected override void Deserialize(BinaryReader reader) {
            // Both persistence overrides throw, so this channel cannot be read from or written to
            // a stream.
            throw new NotSupportedException();
        }

        protected override void Serialize(BinaryWriter writer) {
            throw new NotSupportedException();
        }

        internal ChannelKey Channel {
            get;
            private set;
        }

        internal string BitField {
            get;
            private set;
        }

        internal Conditions.ConditionTest Test {
            get;
            private set;
        }

        internal string BitFieldEntry {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree")]
        public override MathNode GetEvaluationTree() {
            // The `as` cast yields null when the resolved resource is not a BitFieldChannel, and
            // the next line then throws; First throws if no bit field or entry carries the stored
            // name.
            var channel = Setup.ResolveResource(Channel) as BitFieldChannel;
            var bitField = channel.BitFields.First(item => item.Name == BitField);
            var bitFieldEntry = bitField.Entries.First(item => item.Name == BitFieldEntry);

            var channelNode = new ChannelNode { Name = Channel.Name, DataType = channel.DataType.AsTypeCode(), };
            // Mask first: with a mask of 0x0C and a channel value of 0x36, this node gives 0x36 &
            // 0x0C = 0x04.
            var bitFieldNode = new BinaryNode(channelNode, new ConstNode(bitField.Bitmask), MathOperator.BitwiseAnd);
            // The masked value is compared with the entry's value, here 0x04, using the operator
            // mapped from Test, so the tree is (channel & mask) op entryValue.
            return new BinaryNode(bitFieldNode, new ConstNode(bitFieldEntry.Value), Test.ToMathOperator());
        }
    }

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedBitFieldConditionInfo : BitFieldConditionInfo, ILedConditionInfo {
        private static readonly SmartProperty<ChannelRequirement, LedBitFieldConditionInfo> s_channelRequirement;

        static LedBitFieldConditionInfo() {
            s_channelRequirement = CreateHiddenProperty<ChannelRequirement, LedBitFieldConditionInfo>(new SmartPropertyData<LedBitFieldConditionInfo, ChannelRequirement> { ParticipateInUndo = false });
        }

        internal LedBitFieldConditionInfo() {
            s_channelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }

        private LedBitFieldConditionChannel m_conditionChannel;

        protected override ChannelRequirement ProvideSourceRequirement() {
            return new ChannelRequirement(KeyValidation.None, FixedRequirements.None);
        }

        LedConditionChannel ILedConditionInfo.ConditionChannel {
            get { return m_conditionChannel; }
        }

        internal override void UpdateChannel() {
            if (HasBeenInitialized) {
                // Create and initialize channel as needed
                LedBitFieldConditionChannel bitFieldChannel = null;
                // A channel is only requested when the info is in use, enabled and its
                // configuration is required on the system, and all three of source, bit field and
                // entry are set.
                if (InUse && IsEnabled && Configuration.IsRequiredOnSystem) {
                    ChannelKey source = Source;
                    string bitField = BitField;
                    string bitFieldEntry = BitFieldEntry;
                    if (source != null && !string.IsNullOrEmpty(bitField) && !string.IsNullOrEmpty(bitFieldEntry)) {
                        var node = Configuration.Node;
                        // The last argument is false while an undo or redo is being performed.
                        bitFieldChannel = node.GetBitFieldConditionChannel(source, Test, bitField, bitFieldEntry, !Setup.IsPerformingUndoOrRedo);
                        if (bitFieldChannel != null) {
                            // The requirement now names the condition channel, so it tracks
                            // whatever name the node gave the channel.
                            s_channelRequirement.GetValue(this).Key = new ChannelKey(bitFieldChannel.Name);
                            bitFieldChannel.Initialize();
                        }
                    }
                }

                // Assigned even when null, so ConditionChannel reports no channel after any failed
                // or skipped update.
                m_conditionChannel = bitFieldChannel;

                // Fill in the ResourceRequirement
                if (bitFieldChannel == null) {
                    // With no channel, the requirement key is cleared.
                    s_channelRequirement.GetValue(this).Key = null;
                }
            }
        }

        protected override void OnUsageChanged(EventArgs e) {
            base.OnUsageChanged(e);
            // Runs after the base handler, so the update sees the new usage state.
            UpdateChannel();
        }

        protected override string GetUriTypeName() {
            return "LED Bit-Field Condition Info";
        }
    }
}
