/*
 * Defines a derived channel that computes the colour value of one LED, picked by its index, from
 * the enabled patterns of its parent LedConfiguration. It consumes no channels, reports no key
 * input and throws if asked to read or write itself. GetEvaluationTree builds a MathNode tree in
 * which each enabled pattern that uses this LED wraps the result built from the patterns after it,
 * so patterns earlier in the list take priority. Colours pass through the configuration's device
 * colour mapping, are scaled by brightness and end up as a cast constant ARGB integer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Media;
using System.IO;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    sealed class LedColorChannel : Toolset.Setups.Channels.Channel, IMathNodeProvider
    {
        /// <summary>
        /// Passed as both rate arguments of the base constructor.
        /// </summary>
        const int s_maxRate = 10;
        readonly int m_ledIndex;

        internal LedColorChannel(string name, int ledIndex)
            : base(name, string.Empty, s_maxRate, s_maxRate, Toolset.DataType.S32, true)
        {
            m_ledIndex = ledIndex;

            // An empty read-only dictionary: this channel lists no consumed channels or rates.
            ConsumedChannelsAndRates = new ReadOnlyDictionary<ChannelKey, int>(new Dictionary<ChannelKey, int>(ResourceKeyComparer<ChannelKey>.Default));
        }

        protected override void Deserialize(BinaryReader reader)
        {
            throw new NotSupportedException();
        }

        protected override void Serialize(BinaryWriter writer)
        {
            throw new NotSupportedException();
        }

        public new string Name
        {
            get { return base.Name; }
            internal set { base.Name = value; }
        }

        public IDictionary<ChannelKey, int> ConsumedChannelsAndRates { get; private set; }

        public ChannelKey GetKeyInput()
        {
            return null;
        }

        public event EventHandler InputInformationChanged;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        void OnInputInformationChanged(EventArgs args)
        {
            if (InputInformationChanged != null)
                InputInformationChanged(this, args);
        }

        public bool MustBeEvaluatedOnSystem()
        {
            // Always true, so the tree is always marked for evaluation on the system.
            return true;
        }

        public event EventHandler MustBeEvaluatedOnSystemChanged;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        void OnMustBeEvaluatedOnSystemChanged(EventArgs args)
        {
            if (MustBeEvaluatedOnSystemChanged != null)
                MustBeEvaluatedOnSystemChanged(this, args);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree")]
        public MathNode GetEvaluationTree()
        {
            // Result when the configuration is not required on the system or no enabled pattern
            // uses this LED.
            MathNode tree = new ConstNode(0);

            // Assumes the parent is a LedConfiguration; any other parent makes this cast throw.
            var configuration = (LedConfiguration)Parent;

            if (configuration.IsRequiredOnSystem)
            {
                // Patterns are visited last to first so each earlier pattern wraps the later ones.
                // With enabled patterns A then B, both with conditions, B is built first and the
                // result is If(condA, colourA, If(condB, colourB, 0)).
                foreach (LedPattern pattern in configuration.Patterns.Where(x => x.IsEnabled).Reverse())
                {
                    // m_ledIndex must be a valid index into every enabled pattern's Leds.
                    Led led = pattern.Leds[m_ledIndex];

                    if (led.ColorMode != LedColorMode.Unused)
                    {
                        MathNode patternTree;

                        if (pattern.Flash)
                        {
                            var flashingChannel = new ChannelNode { Name = pattern.FlashingChannel.Name, DataType = pattern.FlashingChannel.DataType.AsTypeCode() };
                            // Three children: the flashing channel as the test, then the two
                            // colours in the order the LED's ColorMode gives.
                            var operatorNode = new NaryNode(MathOperator.If, 3);

                            operatorNode.MathNodeList.Add(flashingChannel);

                            switch (led.ColorMode)
                            {
                                case LedColorMode.PrimarySecondary:
                                    operatorNode.MathNodeList.Add(CreateColorNode(configuration, pattern.PrimaryColor, pattern.PrimaryBrightness));
                                    operatorNode.MathNodeList.Add(CreateColorNode(configuration, pattern.SecondaryColor, pattern.SecondaryBrightness));
                                    break;
                                case LedColorMode.SecondaryPrimary:
                                    operatorNode.MathNodeList.Add(CreateColorNode(configuration, pattern.SecondaryColor, pattern.SecondaryBrightness));
                                    operatorNode.MathNodeList.Add(CreateColorNode(configuration, pattern.PrimaryColor, pattern.PrimaryBrightness));
                                    break;
                                // Unreachable here because Unused LEDs are skipped above.
                                case LedColorMode.Unused:
                                    throw new NotSupportedException();
                                default:
                                    throw new UnexpectedEnumValueException("led.ColorMode", (int)led.ColorMode, typeof(LedColorMode));
                            }

                            patternTree = operatorNode;
                        }
                        else
                        {
                            // A non-flashing pattern uses its primary colour and brightness only.
                            patternTree = CreateColorNode(configuration, pattern.PrimaryColor, pattern.PrimaryBrightness);
                        }

                        MathNode filter = null;

                        // All condition channels are ANDed left to right. With no conditions
                        // filter stays null and the pattern colour is shown unconditionally.
                        foreach (LedCondition condition in pattern.Conditions)
                        {
                            var channel = ((ILedConditionInfo)condition.Condition).ConditionChannel;
                            var channelNode = new ChannelNode { Name = channel.Name, DataType = channel.DataType.AsTypeCode() };

                            if (filter == null)
                            {
                                filter = channelNode;
                            }
                            else
                            {
                                // Conditions c1, c2 and c3 give And(And(c1, c2), c3).
                                filter = new BinaryNode(filter, channelNode, MathOperator.And);
                            }
                        }

                        // A pattern with no conditions replaces the tree built so far, so every
                        // pattern later in the list is hidden for this LED.
                        tree = filter == null ? patternTree : new NaryNode(MathOperator.If, 3)
                            {
                                MathNodeList = { filter, patternTree, tree }
                            };
                    }
                }
            }

            return tree;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller adds to a tree of nodes which are disposed")]
        static MathNode CreateColorNode(LedConfiguration configuration, Color color, double brightnessPercentage)
        {
            var deviceColor = configuration.GetDeviceColor(color);
            // Brightness is a percentage; 50 gives a factor of 0.5 applied to the device colour.
            var dimmedColor = deviceColor * (float)(brightnessPercentage / 100.0);
            // Converted to System.Drawing.Color so ToArgb can pack it into one integer for the
            // constant node.
            var systemColor = System.Drawing.Color.FromArgb(dimmedColor.A, dimmedColor.R, dimmedColor.G, dimmedColor.B);

            return new UnaryNode
                       {
                           Child = new ConstNode(systemColor.ToArgb()),
                           MathOperator = MathOperator.DataCast
                       };
        }
    }
}
