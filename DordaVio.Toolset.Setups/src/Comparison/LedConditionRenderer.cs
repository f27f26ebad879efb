/*
 * Turns one LED trigger condition into a single line of comparison text. The layout is chosen by
 * the condition's type, and the condition's payload is cast to the matching info class. Sources,
 * operators and values are formatted through ComparisonFormatter and EnumLabelConverter, while
 * names and states are quoted literally.
 */
using System;
using System.Globalization;
using DordaVio.Toolset.Setups.Leds;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Comparison
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal static class LedConditionRenderer
    {
        internal static string RenderConditionAsString(ILedCondition condition)
        {
            if (condition == null) throw new ArgumentNullException("condition");

            string result = String.Empty;
            // Each case casts Condition to the info type that matches ConditionType. If the
            // payload is of a different type, the cast throws InvalidCastException.
            switch (condition.ConditionType)
            {
                case ConditionType.Alarm:
                {
                    var alarmCondition = (AlarmConditionInfo) condition.Condition;
                    var source = ComparisonFormatter.Format(alarmCondition.Source);
                    // The alarm source is placed into the resource format string rather than a
                    // fixed layout.
                    result = String.Format(CultureInfo.CurrentCulture, ComparisonResources.AlarmConditionTriggeredFormat, source);
                    break;
                }
                
                case ConditionType.BitField:
                {
                    var alarmCondition = (BitFieldConditionInfo) condition.Condition;
                    var source = ComparisonFormatter.Format(alarmCondition.Source);
                    var test = EnumLabelConverter.Format(alarmCondition.Test);
                    // Produces text of the form "source" Field "bitfield" test "entry", with the
                    // Field label taken from resources.
                    result = String.Format(CultureInfo.CurrentCulture, @"""{0}"" {1} ""{2}"" {3} ""{4}""", source, ComparisonResources.Field, alarmCondition.BitField, test, alarmCondition.BitFieldEntry);
                    break;
                }

                case ConditionType.Channel:
                {
                    var channelCondition = (ChannelConditionInfo) condition.Condition;
                    var source = ComparisonFormatter.Format(channelCondition.Source);
                    var op = EnumLabelConverter.Format(channelCondition.Comparison);
                    // The compared value is left unquoted and formatted together with its user
                    // unit, giving "source" operator value.
                    result = String.Format(CultureInfo.CurrentCulture, @"""{0}"" {1} {2}", source, op, ComparisonFormatter.Format(channelCondition.Value, channelCondition.UserUnit));
                    break;
                }

                case ConditionType.SystemStatus:
                {
                    var statusCondition = (SystemStatusConditionInfo) condition.Condition;
                    var source = ComparisonFormatter.Format(statusCondition.Source);
                    var test = EnumLabelConverter.Format(statusCondition.Test);
                    // System status reads as "source" test "state", with the state quoted.
                    result = String.Format(CultureInfo.CurrentCulture, @"""{0}"" {1} ""{2}""", source, test, statusCondition.State); 
                    break;
                }

                // Any condition type not handled above throws instead of returning an empty
                // string.
                default:
                    throw new UnexpectedEnumValueException("condition.ConditionType", (int)condition.ConditionType, typeof(ConditionType));
            }

            return result;
        }
    }
}
