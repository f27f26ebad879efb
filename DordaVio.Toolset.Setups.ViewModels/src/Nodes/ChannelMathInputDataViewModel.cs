/*
 * View-model for one input of a math channel, exposing whether it is the channel's key input, its
 * user unit and its maximum propagation rate as text. It listens to the channel's
 * InputInformationChanged to re-raise IsKeyInput and MaximumPropagationRate, and to the input's
 * QuantityChanged to re-raise IsUserType and UserUnit. Dispose removes both subscriptions and
 * clears the references. The rate setter maps one of three text forms onto LimitRate,
 * UseMaximumRateOfChannel and MaximumRate, all inside one undo-token scope.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Diagnostics;

using ComponentModel = System.ComponentModel;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class ChannelMathInputDataViewModel : ViewModelBase {
        /// <summary>
        /// Event args are created once and reused for every notification of the same property.
        /// </summary>
        private static readonly ComponentModel.PropertyChangedEventArgs s_isKeyInputChangedEventArgs
            = new ComponentModel.PropertyChangedEventArgs("IsKeyInput");
        private static readonly ComponentModel.PropertyChangedEventArgs s_maximumPropagationRateChangedEventArgs
            = new ComponentModel.PropertyChangedEventArgs("MaximumPropagationRate");
        private static readonly ComponentModel.PropertyChangedEventArgs s_isUserTypeChangedEventArgs
            = new ComponentModel.PropertyChangedEventArgs("IsUserType");
        private static readonly ComponentModel.PropertyChangedEventArgs s_userUnitChangedEventArgs
            = new ComponentModel.PropertyChangedEventArgs("UserUnit");

        private MathChannel m_channel;

        public ChannelMathInputDataViewModel(MathChannel channel, ChannelMathInputData input) : base(input) {
            if(channel == null) { throw new ArgumentNullException("channel"); }
            if(input == null) { throw new ArgumentNullException("input"); }

            m_channel = channel;
            m_channel.InputInformationChanged += m_channel_InputInformationChanged;

            Input = input;

            MapPropertyErrors(() => this.MaximumPropagationRate, () => Input.MaximumRate);
            Input.QuantityChanged += this.Input_QuantityChanged;
        }
        /// <summary>
        /// The null checks make a repeated Dispose do nothing more; after disposal the property
        /// getters that read Input or m_channel throw NullReferenceException.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(m_channel != null) {
                    m_channel.InputInformationChanged -= m_channel_InputInformationChanged;

                    m_channel = null;
                }
                if(Input != null) {
                    Input.QuantityChanged -= this.Input_QuantityChanged;

                    this.Input = null;
                }
            }
            base.Dispose(disposing);
        }
        public ChannelMathInputData Input {
            get;
            private set;
        }
        
        /// <summary>
        /// A quantity change can switch the input into or out of the User quantity, which changes
        /// both of these values.
        /// </summary>
        private void Input_QuantityChanged(object sender, EventArgs e) {
            OnPropertyChanged(s_isUserTypeChangedEventArgs);
            OnPropertyChanged(s_userUnitChangedEventArgs);
        }

        /// <summary>
        /// True only in KeyInput mode and only when this input's channel key matches the channel's
        /// key input.
        /// </summary>
        public bool IsKeyInput {
            get {
                return m_channel.RateMode == MathChannelRateMode.KeyInput
                    && ResourceKeyComparer<ChannelKey>.Default.Equals(m_channel.KeyInput, this.Input.Channel);
            }
        }

        /// <summary>
        /// Channel input information covers the rate mode, key input and rate limits, so both
        /// dependent properties are re-raised.
        /// </summary>
        private void m_channel_InputInformationChanged(object sender, EventArgs e) {
            this.OnPropertyChanged(s_isKeyInputChangedEventArgs);
            this.OnPropertyChanged(s_maximumPropagationRateChangedEventArgs);
        }
        public bool IsUserType {
            get { return Input.Quantity == Quantity.User; }
        }
        public string UserUnit {
            get {
                string userUnit = null;
                // The input only holds a channel key; it is resolved within the setup, and a key
                // that resolves to no Channel, or a channel with a null UserUnit, yields an empty
                // string.
                Channel channel = Input.Setup.ResolveResource(Input.Channel) as Channel;
                if(channel != null) {
                    userUnit = channel.UserUnit;
                }
                return (userUnit ?? string.Empty);
            }
        }

        /// <summary>
        /// Example: LimitRate false gives the none text; LimitRate true with
        /// UseMaximumRateOfChannel gives the channel maximum text; LimitRate true without it shows
        /// MaximumRate converted to rate text.
        /// </summary>
        public string MaximumPropagationRate {
            get {
                string text = RatesText.NoneRateText;
                if(Input.LimitRate) {
                    if(Input.UseMaximumRateOfChannel) {
                        text = RatesText.ChannelMaximumText;
                    }
                    else {
                        text = RatesText.ConvertRateToText(Input.MaximumRate);
                    }
                }
                return text;
            }
            set {
                // Each branch writes all three settings together so they stay consistent; numeric
                // text is checked first, and text matching none of the three forms changes
                // nothing.
                using(Input.Setup.GetUndoToken(Resources.SetMaximumPropagationRateUndoToken)) {
                    if(RatesText.IsNumericRate(value)) {
                        Input.LimitRate = true;
                        Input.UseMaximumRateOfChannel = false;
                        Input.MaximumRate = RatesText.ParseRate(value);
                    }
                    else if(value == RatesText.NoneRateText) {
                        Input.LimitRate = false;
                        Input.UseMaximumRateOfChannel = false;
                        // MaximumRate is reset to 0 whenever no explicit rate applies, both here
                        // and for the channel maximum case.
                        Input.MaximumRate = 0;
                    }
                    else if(value == RatesText.ChannelMaximumText) {
                        Input.LimitRate = true;
                        Input.UseMaximumRateOfChannel = true;
                        Input.MaximumRate = 0;
                    }
                }
            }
        }

        public IEnumerable<string> AvailablePropagationRates {
            get {
                DeviceParameters parameters = Input.Setup.DeviceParameters;
                // Off is shown as the none text and the channel maximum entry is added, so the
                // list offers the same texts the setter recognises besides the numeric system
                // rates.
                return RatesText.ConvertRatesToText(parameters.SystemRates, includeRateOff: true, useNoneRatherThanOff: true, includeChannelMaximum: true);
            }
        }
    }
}
