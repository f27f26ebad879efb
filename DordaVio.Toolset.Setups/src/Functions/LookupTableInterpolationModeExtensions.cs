/*
 * Converts the setup-level lookup table interpolation mode into the calibration library's
 * InterpolationType, mapping each known mode to the member with the same name.
 */
namespace DordaVio.Toolset.Setups.Functions {
    using System;
    using DordaVio.Calibration;

    /// <summary>
    /// Defines extension methods on <see cref="LookupTableInterpolationMode"/> values.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal static class LookupTableInterpolationModeExtensions {
        internal static InterpolationType ToInterpolationType(this LookupTableInterpolationMode mode) {
            // Every path that does not throw overwrites this default, so the default itself is
            // never returned.
            var result = default(InterpolationType);
            switch(mode) {
            case LookupTableInterpolationMode.Extrapolate:
                result = InterpolationType.Extrapolate;
                break;
            case LookupTableInterpolationMode.Interpolate:
                result = InterpolationType.Interpolate;
                break;
            case LookupTableInterpolationMode.SampleAndHold:
                result = InterpolationType.SampleAndHold;
                break;
            default:
                // Any unlisted value, such as an integer cast to the enum, throws with its numeric
                // value.
                throw new UnexpectedEnumValueException("mode", (Int32) mode, typeof(LookupTableInterpolationMode));
            }
            return result;
        }
    }
}
