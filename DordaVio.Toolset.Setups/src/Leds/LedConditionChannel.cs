/*
 * Serves as the base for shared one-byte bit-field channels that publish an LED condition's
 * false/true result, owned by a LedConfigurationNode. A subclass names its input with SetInput.
 * Once initialized, the channel resolves that input from the Setup, follows the input's
 * RatesChanged event and the Setup's ResourcesChanged event, and recomputes which key carries the
 * rate information. Initialize marks the channel as present in the node. When usage or
 * requirements change and no remaining requirement comes from an ILedConditionInfo, the channel
 * clears that mark and asks the node to remove it, except during undo or redo. These channels are
 * not persisted, because Serialize and Deserialize throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    /// <summary>
    ///   Represents the base class for LED condition channels.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal abstract class LedConditionChannel : BitFieldChannel, IMathNodeProvider
    {
        #region Properties

        /// <summary>
        /// This hidden requirement on the channel's own rate has its key set by
        /// UpdateRateInformation when the input is too slow.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LedConditionChannel> s_selfRateRequirement = CreateHiddenProperty(new SmartPropertyData<LedConditionChannel, ChannelRequirement>());
        #endregion

        internal LedConditionChannel(LedConfigurationNode node, String name)
            : base(name, LedConfigurationNode.MinimumExecutionRate, LedConfigurationNode.MaximumExecutionRate, CreateBitFields(name), DataType.U8, true /*shared*/)
        {
            m_node = node;
            // The read-only dictionary wraps the live map, so inputs added later by SetInput
            // appear in it.
            this.ConsumedChannelsAndRates = new ReadOnlyDictionary<ChannelKey, int>(m_consumedChannels);

            // Both bounds are set to the node's maximum execution rate.
            ChannelRequirement requirement = new ChannelRequirement()
            {
                Maximum = LedConfigurationNode.MaximumExecutionRate,
                Minimum = LedConfigurationNode.MaximumExecutionRate,
            };
            s_selfRateRequirement.SetValue(this, requirement);
        }

        private static List<BitField> CreateBitFields(String name)
        {
            // A single field with mask 1 holds the condition: 0 shows the false entry and 1 shows
            // the true entry.
            var field = new BitField()
            {
                Name = name,
                AbbreviatedName = name,
                Bitmask = 1,
            };

            field.Entries.Add(LedsResources.ConditionFalseDisplayName, 0, BitFieldColors.Yes);
            field.Entries.Add(LedsResources.ConditionTrueDisplayName, 1, BitFieldColors.No);

            return new List<BitField>()
            {
                field
            };
        }

        #region Persistence

        protected override void Deserialize(BinaryReader reader)
        {
            // These channels are rebuilt rather than stored, so both persistence methods throw
            // NotSupportedException.
            throw new NotSupportedException();
        }

        protected override void Serialize(BinaryWriter writer)
        {
            throw new NotSupportedException();
        }

        internal void Initialize()
        {
            // LedAlarmConditionInfo.UpdateChannel calls this after obtaining the channel. Without
            // it, RemoveChannelIfUnused returns immediately.
            m_existsInNode = true;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // An input set before initialization is resolved here, because SetInput defers the
            // hookup until HasBeenInitialized is true.
            this.Setup.ResourcesChanged += this.Setup_ResourcesChanged;
            this.HookupInput();
        }

        #endregion

        #region Channels

        /// <summary>
        ///   Gets a read-only view of the consumed channels and consumption rates.
        /// </summary>
        /// <value>The consumed channels and rates.</value>
        public IDictionary<ChannelKey, Int32> ConsumedChannelsAndRates { get; private set; }

        public ChannelKey GetKeyInput()
        {
            // This is null until UpdateRateInformation finds that the input's minimum rate fits
            // within the node's maximum.
            return m_keyInput;
        }

        public event EventHandler InputInformationChanged;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void OnInputInformationChanged(EventArgs args)
        {
            if (this.InputInformationChanged != null)
            {
                this.InputInformationChanged(this, args);
            }
        }

        public bool MustBeEvaluatedOnSystem()
        {
            return true;
        }

        public event EventHandler MustBeEvaluatedOnSystemChanged;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void OnMustBeEvaluatedOnSystemChanged(EventArgs args)
        {
            if (this.MustBeEvaluatedOnSystemChanged != null)
            {
                this.MustBeEvaluatedOnSystemChanged(this, args);
            }
        }

        protected void SetInput(ChannelKey input)
        {
            // Dictionary.Add throws if the same input key, as compared by ResourceKeyComparer, is
            // added twice, or if the key is null.
            m_consumedChannels.Add(input, LedConfigurationNode.MaximumExecutionRate);
            m_input = input;
            if (this.HasBeenInitialized)
            {
                this.HookupInput();
            }
        }

        #endregion

        #region Node Collection

        #region Utilities

        private readonly Dictionary<ChannelKey, int> m_consumedChannels = new Dictionary<ChannelKey, Int32>(ResourceKeyComparer<ChannelKey>.Default);

        protected void RemoveChannel()
        {
            m_node.RemoveConditionChannel(this);
        }

        #endregion

        #region Resource Collection Tracking

        /// <summary>
        /// Removal is considered only when the channel drops out of use.
        /// </summary>
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);
            if (!this.InUse)
            {
                RemoveChannelIfUnused();
            }
        }

        protected override void OnRequirementsChanged(EventArgs e)
        {
            base.OnRequirementsChanged(e);
            // A requirement change may remove the last LED condition that uses this channel.
            RemoveChannelIfUnused();
        }

        internal void RemoveChannelIfUnused()
        {
            // Only channels marked by Initialize can be removed. This also keeps a second removal
            // from being attempted.
            if (!m_existsInNode)
            {
                return;
            }

            // The channel stays as long as any collated requirement has an ILedConditionInfo as
            // its parent.
            if (this.CollateRequirements().Select(requirement => requirement.Parent).OfType<ILedConditionInfo>().Any())
            {
                return;
            }

            // The mark is cleared even during undo or redo, although the node removal itself is
            // skipped then.
            m_existsInNode = false;

            if (!this.Setup.IsPerformingUndoOrRedo)
            {
                RemoveChannel();
            }
        }

        private void Setup_ResourcesChanged(Object sender, ResourcesChangedEventArgs e)
        {
            // Changes made by undo or redo are ignored here.
            if (this.Setup.IsPerformingUndoOrRedo)
            {
                return;
            }

            if (!e.ContainsType<ChannelKey>())
            {
                return;
            }

            // Only channel-key changes matter. Adding the input resolves it and hooks it up, and
            // removing it unhooks it.
            if (e.Added.Contains(m_input))
            {
                this.HookupInput();
            }
            else if (e.Removed.Contains(m_input))
            {
                this.UnhookInput();
            }
        }

        private void HookupInput()
        {
            // Unhooking first keeps the rates handler from being attached twice.
            this.UnhookInput();
            if (m_input == null)
            {
                return;
            }

            // The input may not resolve, in which case it stays unhooked. Rate information is
            // still refreshed and OnRatesChanged is raised.
            m_resolvedInput = this.Setup.ResolveResource<Channel>(m_input);
            if (m_resolvedInput != null)
            {
                m_resolvedInput.RatesChanged += this.m_resolvedInput_RatesChanged;
            }
            UpdateRateInformation();
        }

        private void UnhookInput()
        {
            if (m_resolvedInput == null)
            {
                return;
            }

            m_resolvedInput.RatesChanged -= this.m_resolvedInput_RatesChanged;
            m_resolvedInput = null;
        }

        private void m_resolvedInput_RatesChanged(Object sender, EventArgs e)
        {
            this.UpdateRateInformation();
        }

        private void UpdateRateInformation()
        {
            ChannelKey keyInput = null;
            ChannelKey selfKey = null;
            if (m_resolvedInput != null)
            {
                // For example, with a node maximum of 100, an input with a minimum rate of 50 is
                // exposed as the key input. With a minimum of 200, the channel's own key goes on
                // the self-rate requirement instead.
                if (m_resolvedInput.MinimumRate <= LedConfigurationNode.MaximumExecutionRate)
                {
                    keyInput = m_input;
                }
                else
                {
                    selfKey = new ChannelKey(this.Name);
                }

                // When no input is resolved, both keys keep their previous values, but
                // RatesChanged is still raised.
                m_keyInput = keyInput;

                s_selfRateRequirement.GetValue(this).Key = selfKey;
            }

            this.OnRatesChanged(EventArgs.Empty);
        }

        private ChannelKey m_keyInput;
        private ChannelKey m_input;
        private Channel m_resolvedInput;

        #endregion

        #endregion

        /// <summary>
        /// Each subclass supplies the math tree that evaluates its condition.
        /// </summary>
        public abstract DordaVio.Calibration.MathNode GetEvaluationTree();

        /// <summary>
        ///   The LED configuration node that owns this channel.
        /// </summary>
        private readonly LedConfigurationNode m_node;

        /// <summary>
        ///   Captures whether this channel exists within the <see cref="LedConfigurationNode">LED node</see>.
        /// </summary>
        private Boolean m_existsInNode;
    }
}
