/*
 * Describes a math channel for setup comparison. It shows the name (formatted differently when
 * protected), the output with its data type, the description, the equation, the rate, and each
 * input with its rate limit. Populate derives all display text once in the constructor. GetMaxRate
 * is shared by the per-input text and GenerateHash, so both use the same rate wording.
 * GenerateHash folds the same fields with XOR into one integer, iterating inputs in the same name
 * order as Populate.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation of <see cref="ISetupElementRenderer"/> for the <see cref="IMathChannel"/> interface.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MathChannelRenderer : SetupElementRenderer
    {
        internal MathChannelRenderer(IMathChannel channel, bool protectedChannelsAreVisible)
            : base(channel)
        {
            // Hidden protected channels are rejected before any text is built. A protected channel
            // is rendered only when the caller says protected channels are visible.
            if (channel.IsProtected && !protectedChannelsAreVisible)
            {
                throw new ArgumentException("The channel cannot be a hidden protected channel", "channel");
            }

            Populate(channel);
        }
  
        /// <summary>
        /// Gets the channel output and type.
        /// </summary>
        public string Output
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the channel comment.
        /// </summary>
        public string Comment
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the channel equation.
        /// </summary>
        public string Equation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the channel rate.
        /// </summary>
        public string Rate
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the collection of channel inputs and associated rates (Auto, My, or a rate value in Hz).
        /// </summary>
        public Collection<string> Inputs
        {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "This will disappear once more interfaces are introduced.")]
        private void Populate(IMathChannel channel)
        {
            Identifier = channel.Name;
            if (!channel.IsProtected)
            {
                Name = channel.Name;
            }
            else
            {
                // Identifier stays the raw channel name; only the displayed Name carries the
                // protected format.
                Name = String.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, channel.Name);
            }
            Output = ComparisonFormatter.Format(channel.Quantity, channel.OutputUnit, channel.UserUnit);
            if (!String.IsNullOrEmpty(Output))
            {
                Output += " ";
            }
            Output = Output + "(" + EnumLabelConverter.Format(channel.DataType) + ")";
            Comment = channel.Description;
            Equation = channel.Function.Equation;

            switch (channel.RateMode)
            {
                case MathChannelRateMode.FixedRate:
                    Rate = ComparisonFormatter.FormatRate(channel.Rate);
                    break;
                case MathChannelRateMode.KeyInput:
                    // In key-input mode, Rate reads as inherited from the key input. It stays null
                    // when the function has no channel inputs.
                    Rate = channel.Function.ChannelInputs.Any() ?
                        String.Format(CultureInfo.CurrentCulture, ComparisonResources.InheritedFromX, ComparisonFormatter.Format(channel.KeyInput)) : null;
                    break;
                default:
                    throw new UnexpectedEnumValueException("channel.RateMode", (int)channel.RateMode, typeof(MathChannelRateMode));
            }

            var inputs = new Collection<string>();
            // Inputs are sorted by channel name, so the listed text does not depend on the stored
            // input order.
            foreach (var i in channel.ChannelInputs.OrderBy(i => i.Channel.Name))
            {
                var input = ComparisonFormatter.Format(i.Channel.Name, i.Quantity, i.Unit, null);

                // The key input gets no max-rate suffix because the channel rate is inherited from
                // it. Every other input gets one, as does every input when no key input is set.
                if (channel.KeyInput == null || (channel.KeyInput != null && !ResourceKeyComparer<ChannelKey>.Default.Equals(channel.KeyInput, i.Channel)))
                {
                    input += String.Format(CultureInfo.CurrentCulture, ComparisonResources.MathChannelInputMaxRateFormat, GetMaxRate(i));
                }

                inputs.Add(input);
            }

            // Inputs is left null rather than set to an empty collection when the channel has no
            // inputs.
            if (inputs.Any())
            {
                Inputs = inputs;
            }
        }

        /// <summary>
        /// An unlimited input reads as MyRate. A limited input reads as Auto when it uses the
        /// channel's maximum rate, and otherwise as its formatted MaximumRate.
        /// </summary>
        private static string GetMaxRate(ChannelMathInputData input)
        {
            string maxRate;
            if (input.LimitRate)
            {
                if (input.UseMaximumRateOfChannel)
                {
                    maxRate = ComparisonResources.Auto;
                }
                else
                {
                    maxRate = ComparisonFormatter.FormatRate(input.MaximumRate);
                }
            }
            else
            {
                maxRate = ComparisonResources.MyRate;
            }

            return maxRate;
        }

        internal static int GenerateHash(MathChannel channel)
        {
            // Name, Description and Function.Equation are dereferenced here, so each must be
            // non-null before hashing.
            var hash = channel.Name.GetHashCode() ^ channel.Quantity.GetHashCode() ^ channel.OutputUnit.GetHashCode() ^ channel.DataType.GetHashCode() ^ channel.Description.GetHashCode() ^ channel.Function.Equation.GetHashCode() ^ channel.RateMode.GetHashCode();

            if (channel.RateMode == MathChannelRateMode.KeyInput)
            {
                // A missing key input, or one without a name, contributes nothing to the hash.
                if (channel.KeyInput != null && channel.KeyInput.Name != null)
                {
                    hash = hash ^ channel.KeyInput.Name.GetHashCode();
                }
            }
            else
            {
                // In fixed-rate mode the Rate value itself is XORed in, so it is an integral value
                // rather than a hashed object.
                hash = hash ^ channel.Rate;
            }
            
            foreach (var input in channel.ChannelInputs.OrderBy(i => i.Channel.Name))
            {
                // Each input adds its formatted channel, quantity, unit and the same max-rate text
                // used for display. Unlike Populate, the key input is not excluded here.
                hash = hash ^ ComparisonFormatter.Format(input.Channel).GetHashCode() ^ input.Quantity.GetHashCode() ^ input.Unit.GetHashCode() ^ GetMaxRate(input).GetHashCode();
            }

            return hash;
        }
    }
}
