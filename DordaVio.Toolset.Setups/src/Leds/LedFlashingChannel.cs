using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    /// <summary>
    /// Implements a channel that contains the flashing state for a single LED, shared by all patterns that specify the
    /// LED as "flash".
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class LedFlashingChannel : BitFieldChannel, IMathNodeProvider
    {
        /// <summary>
        /// The rate the channel must be executed at
        /// </summary>
        private readonly int m_rate;

        /// <summary>
        /// The <see cref="LedConfigurationNode"/> this object is contained in
        /// </summary>
        private LedConfigurationNode m_node;

        /// <summary>
        /// If true, this object is already contained in the tree
        /// </summary>
        private bool m_existsInNode;

        /// <summary>
        /// Initialises a new <see cref="LedFlashingChannel"/>
        /// </summary>
        /// <param name="node">Node that channel is inserted into</param>
        /// <param name="name">Name of channel</param>
        /// <param name="onPeriod">Time LED is on</param>
        /// <param name="offPeriod">Time LED is off</param>
        internal LedFlashingChannel(LedConfigurationNode node, string name, TimeSpan onPeriod, TimeSpan offPeriod) :
            this(node, name, DetermineRate(onPeriod, offPeriod), onPeriod, offPeriod)
        {
        }

        /// <summary>
        /// Initialises a new <see cref="LedFlashingChannel"/>
        /// </summary>
        /// <param name="node">Node that channel is inserted into</param>
        /// <param name="name">Name of channel</param>
        /// <param name="rate">Execution rate of channel</param>
        /// <param name="onPeriod">Time LED is on</param>
        /// <param name="offPeriod">Time LED is off</param>
        private LedFlashingChannel(LedConfigurationNode node, string name, int rate, TimeSpan onPeriod,
            TimeSpan offPeriod)
            : base(name, rate, rate, CreateBitFields(name), default(DataType), true)
        {
            // The node is kept so that the channel can later remove itself from it.
            m_node = node;
            // The same rate is passed to the base for both rate arguments and is stored here for
            // building the evaluation tree.
            m_rate = rate;
            OnPeriod = onPeriod;
            OffPeriod = offPeriod;
            // The dictionary is created empty and never filled, because this channel reads no
            // other channels.
            ConsumedChannelsAndRates =
                new ReadOnlyDictionary<ChannelKey, int>(new Dictionary<ChannelKey, int>(
                    ResourceKeyComparer<ChannelKey>.Default));
        }

        /// <summary>
        /// Creates the single bit field describing the flashing state
        /// </summary>
        /// <param name="name">Name of channel</param>
        /// <returns>List holding the bit field</returns>
        private static List<BitField> CreateBitFields(string name)
        {
            // The mask 1 means the whole state is held in the lowest bit.
            BitField field = new BitField
            {
                Name = name,
                AbbreviatedName = name,
                Bitmask = 1
            };

            // Value 0 shows as the off state and value 1 as the on state.
            field.Entries.Add(LedsResources.FlashOffDisplayName, 0, BitFieldColors.Off);
            field.Entries.Add(LedsResources.FlashOnDisplayName, 1, BitFieldColors.On);
            return new List<BitField> { field };
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="reader"><see cref="BinaryReader"/> to deserialize from</param>
        protected override void Deserialize(BinaryReader reader)
        {
            // The channel is always rebuilt from its on and off periods, so it is never read from
            // a stream.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="writer"><see cref="BinaryWriter"/> to serialize into</param>
        protected override void Serialize(BinaryWriter writer)
        {
            // The channel is never written to a stream, to match Deserialize.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the on period of the LED
        /// </summary>
        internal TimeSpan OnPeriod { get; private set; }

        /// <summary>
        /// Gets the off period of the LED
        /// </summary>
        internal TimeSpan OffPeriod { get; private set; }

        /// <summary>
        /// Calculates the execution rate required to accurately reproduce the desired on and off time periods
        /// </summary>
        /// <param name="onPeriod">Time LED is on</param>
        /// <param name="offPeriod">Time LED is off</param>
        /// <returns>Execution rate in Hz</returns>
        private static int DetermineRate(TimeSpan onPeriod, TimeSpan offPeriod)
        {
            // The rate starts at the node's maximum and is only ever divided down, so the channel
            // never runs faster than the LED node allows.
            int rate = LedConfigurationNode.MaximumExecutionRate;
            // Tick counts are rounded, so periods that are not whole multiples of one tick at the
            // maximum rate are snapped to the nearest tick.
            int numOn = (int)Math.Round(onPeriod.TotalSeconds * rate);
            int numOff = (int)Math.Round(offPeriod.TotalSeconds * rate);

            // If calculated values are all even, we can half the rate
            if ((numOn & 1) == 0 && (numOff & 1) == 0)
            {
                rate >>= 1;
            }

            // If calculated values are all divisible by 5, we can further reduce the rate (i.e. divide it by 5)
            if (numOn % 5 == 0 && numOff % 5 == 0)
            {
                rate /= 5;
            }

            return rate;
        }

        /// <summary>
        /// Called to indicate the channel is now present in the configuration tree
        /// </summary>
        internal void Initialize()
        {
            // This must be called after the channel is inserted into the node, or
            // RemoveChannelIfUnused will never remove it.
            m_existsInNode = true;
        }

        /// <summary>
        /// The requirement on this channel from the node. This channel consumes no other channels; therefore
        /// this is always empty.
        /// </summary>
        public IDictionary<ChannelKey, int> ConsumedChannelsAndRates { get; private set; }

        /// <summary>
        /// This channel does not consume any other channels - see use of this for <see cref="SetupElement"/>s
        /// </summary>
        /// <returns>Always null</returns>
        public ChannelKey GetKeyInput()
        {
            // No input channel exists, so callers receive null.
            return null;
        }

        /// <summary>
        /// Raised when the channels input has changed
        /// </summary>
        public event EventHandler InputInformationChanged;

        /// <summary>
        /// Calls <see cref="InputInformationChanged"/>
        /// </summary>
        /// <param name="args">Event arguments</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void OnInputInformationChanged(EventArgs args)
        {
            // The handler is copied first so that a subscriber removed on another thread cannot
            // leave it null between the check and the call.
            EventHandler handler = InputInformationChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// This channel must always be evaluated on system, to allow for flashing
        /// </summary>
        /// <returns>Always true</returns>
        public bool MustBeEvaluatedOnSystem()
        {
            // The toggle depends on ticks counted on the system, so it cannot be evaluated
            // anywhere else.
            return true;
        }

        /// <summary>
        /// Event raised when method <see cref="MustBeEvaluatedOnSystem"/> will return a different value.
        /// See <seealso cref="OnMustBeEvaluatedOnSystemChanged"/>.
        /// </summary>
        public event EventHandler MustBeEvaluatedOnSystemChanged;

        /// <summary>
        /// Raises event <see cref="MustBeEvaluatedOnSystemChanged"/>
        /// </summary>
        /// <param name="args">Event arguments</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void OnMustBeEvaluatedOnSystemChanged(EventArgs args)
        {
            // The handler is copied first so that a subscriber removed on another thread cannot
            // leave it null between the check and the call.
            EventHandler handler = MustBeEvaluatedOnSystemChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Returns the <see cref="MathNode"/> representation of this channel for evaluation on system
        /// </summary>
        /// <returns>The <see cref="MathNode"/> representation of this channel</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree")]
        public MathNode GetEvaluationTree()
        {
            // Tick counts are worked out again at the reduced rate and made zero-based. With 2
            // ticks on and 3 off, onTicks is 1 and period is 4.
            int onTicks = (int)Math.Round(OnPeriod.TotalSeconds * m_rate) - 1;
            int period = (int)Math.Round((OnPeriod + OffPeriod).TotalSeconds * m_rate) - 1;

            // The ternary gives 0 when the pushed Y value plus one modulo (period + 1) is zero, and
            // otherwise gives Y + 1.
            BinaryNode moduloRightHandSide = new BinaryNode(
                new BinaryNode(CreatePushYNode(), new ConstNode(1), MathOperator.Plus),
                new ConstNode(period + 1), MathOperator.Modulo);
            BinaryNode greaterThanRightHandSide = new BinaryNode(CreatePushYNode(), new ConstNode(1), MathOperator.Plus);
            NaryNode conditionalExpression = new NaryNode(MathOperator.If, 3);
            conditionalExpression.MathNodeList.Add(moduloRightHandSide);
            conditionalExpression.MathNodeList.Add(greaterThanRightHandSide);
            conditionalExpression.MathNodeList.Add(new ConstNode(0));

            // The ternary result is turned into a number and ANDed with (Y <= onTicks), so the
            // state bit can only be on while Y is within the on ticks.
            NaryNode toNumberExpression = new NaryNode(MathOperator.ToNumber, 1);
            toNumberExpression.MathNodeList.Add(conditionalExpression);
            BinaryNode lessThanExpression = new BinaryNode(CreatePushYNode(), new ConstNode(onTicks), MathOperator.LessThanOrEqual);
            return new BinaryNode(toNumberExpression, lessThanExpression, MathOperator.And);
        }

        /// <summary>
        /// Creates an instance of <see cref="RegisterNode"/> for subsequent joining with other <see cref="MathNode"/>s
        /// </summary>
        /// <returns>New <see cref="RegisterNode"/>, not associated with any other nodes</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller adds to a tree of node which are disposed")]
        private static RegisterNode CreatePushYNode()
        {
            // A new register node is needed for each use, because every node joins the tree at
            // exactly one place.
            RegisterNode node = new RegisterNode();
            node.MathOperator = MathOperator.PushY;
            return node;
        }

        /// <summary>
        /// Raises the <see cref="SetupElement.UsageChanged"/> event.
        /// The channel is removed from its node if no longer used.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);

            // Removal is only attempted once nothing uses the channel, and always after the base
            // class has raised the event.
            if (!InUse)
            {
                // If we aren't in use, then try to remove ourselves from the LED tree
                RemoveChannelIfUnused();
            }
        }

        /// <summary>
        /// Raises the requirements changed event.
        /// The channel is removed from its node if no longer used.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnRequirementsChanged(EventArgs e)
        {
            base.OnRequirementsChanged(e);

            // Requirements can drop to no patterns while usage stays the same, so this event
            // checks for removal as well.
            RemoveChannelIfUnused();
        }

        /// <summary>
        /// Test if this <see cref="SetupElement"/> is unused and should be removed from its parent tree
        /// </summary>
        internal void RemoveChannelIfUnused()
        {
            // The flag is only set by Initialize, so a channel that has not yet been added to the
            // tree never tries to remove itself.
            if (!m_existsInNode)
            {
                //If we aren't already in the tree, we don't have to check
                return;
            }

            // Only requirements whose parent is an LedPattern count as users. Other consumers do
            // not keep the channel alive.
            if (!CollateRequirements().Select(requirement => requirement.Parent).OfType<LedPattern>().Any())
            {
                // The flag is cleared before removal, so a later usage or requirements event
                // cannot remove the channel from the node a second time.
                m_existsInNode = false;
                // During undo or redo, the channel is only marked as absent and the node is left
                // unchanged.
                if (!Setup.IsPerformingUndoOrRedo)
                {
                    // Only proceed with removing us from the node tree if there are no consumers remaining
                    m_node.RemoveFlashingChannel(this);
                }
            }
        }
    }
}
