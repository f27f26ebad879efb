/*
 * Declares the static property descriptors that the push button sensor reads and writes through,
 * plus the nested button group that drives its single button. The output name property raises
 * OutputNameChanged when it changes. The two requirement properties and the button group are
 * hidden properties. The nested group turns the button's bit field entry into a threshold test on
 * the input state channel. It keeps that channel in a field, so the channel can be given before or
 * after the evaluator exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;


namespace DordaVio.Toolset.Setups.Sensors
{
    public partial class DigitalPushButtonSensor
    {
        #region SmartProperty definitions

        /// <summary>
        /// The change delegate gets the sensor and the new name and raises OutputNameChanged. The
        /// main file writes this property from the button's name in m_button_NameChanged, and
        /// OnValidate reports an error while it is null or empty.
        /// </summary>
        private static readonly SmartProperty<string, DigitalPushButtonSensor> s_outputName =
            SetupElement.CreateProperty(
                (DigitalPushButtonSensor sensor) => sensor.OutputName,
                new PersistedStringData<DigitalPushButtonSensor>(
                    (DigitalPushButtonSensor sensor, string outputName) => sensor.OnOutputNameChanged(EventArgs.Empty)));

        /// <summary>
        /// UpdateInputRequirements sets this requirement's key and the level requirement's key to
        /// the current Input, keeping the two in step.
        /// </summary>
        private static readonly SmartProperty<DigitalInputRequirement, DigitalPushButtonSensor> s_inputRequirements =
            SetupElement.CreateHiddenProperty(new SmartPropertyData<DigitalPushButtonSensor, DigitalInputRequirement>());
        private static readonly SmartProperty<DigitalLevelInputRequirement, DigitalPushButtonSensor> s_levelInputRequirements =
            SetupElement.CreateHiddenProperty(new SmartPropertyData<DigitalPushButtonSensor, DigitalLevelInputRequirement>());

        /// <summary>
        /// The group must hold exactly one button, because OutputName, Mode and
        /// UpdateButtonHandlers all call Buttons.Single(), which throws on zero or several.
        /// </summary>
        private static readonly SmartProperty<DigitalSensorPushButtonGroup, DigitalPushButtonSensor> s_outputButtonGroup =
            SetupElement.CreateHiddenProperty(new SetupElementData<DigitalPushButtonSensor, DigitalSensorPushButtonGroup>());


        /// <summary>
        /// The types of conditioning supported by this sensor.
        /// </summary>
        private static readonly IEnumerable<DigitalInputConditioningMode> s_allowedConditioningModes =
            new DigitalInputConditioningMode[]
        {
            DigitalInputConditioningMode.Active,
            DigitalInputConditioningMode.PullDown
        };

        #endregion SmartProperty definitions

        /// <summary>
        /// This implementation of <see cref="PushButtonGroup"/> allows
        /// us to set the evaluator's <see cref="ChannelKey"/> when the UI
        /// specifies the input key.
        /// </summary>
        private sealed class DigitalSensorPushButtonGroup : PushButtonGroup
        {
            public DigitalSensorPushButtonGroup(IEnumerable<PushButton> buttons)
                : base(buttons, DataType.F64, true, PushButtonDebounceOption.NeedsDebouncing)
            {
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
            protected override void ConfigureBitFieldForButton(MathBitFieldEntry entry, PushButton button)
            {
                entry.EvaluationType = MathBitFieldEntryEvaluationType.Threshold;
                m_evaluator = entry.Evaluator as ThresholdEvaluator;
                // This applies the channel stored by SetInputChannel, so a channel set before the
                // entry was configured still reaches the evaluator.
                m_evaluator.Channel = m_channel;
                m_evaluator.ThresholdsInUse = ThresholdUsage.Lower;
                m_evaluator.LowerThresholdComparison = ThresholdComparisonType.GreaterThan;
                // Only the lower threshold is used, with a strict comparison against 0.0. A state
                // value of 1.0 passes and 0.0 does not.
                m_evaluator.LowerThreshold.Contents = 0.0;
            }

            /// <summary>
            /// A null channel is allowed; UpdateInputChannel passes null when the sensor has no
            /// Input.
            /// </summary>
            public void SetInputChannel(ChannelKey channel)
            {
                if (m_evaluator != null)
                {
                    m_evaluator.Channel = channel;
                }
                // The channel is stored even when no evaluator exists yet, so that
                // ConfigureBitFieldForButton can apply it later.
                m_channel = channel;
            }

            private ChannelKey m_channel;
            private ThresholdEvaluator m_evaluator;
        }

    }
}
