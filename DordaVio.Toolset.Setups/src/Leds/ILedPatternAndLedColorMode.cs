using System;
using System.Collections.Generic;
using System.Windows.Media;
// -----------------------------------------------------------------
namespace DordaVio.Toolset.Setups.Leds {
    /// <summary>
    /// Represents an LED.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public interface ILedPattern
        : ISetupElement, Interfaces.IIsEnabled,
        System.ComponentModel.IDataErrorInfo,
        Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
        System.ComponentModel.INotifyPropertyChanged,
        Interfaces.INameable, Interfaces.IHasName, Interfaces.IExportable
    {
        /// <summary>
        /// Conditions that decide when this pattern is lit; the pattern is shown only while they
        /// hold.
        /// </summary>
        LedConditionCollection Conditions { get; }
        /// <summary>
        /// Number of LEDs driven by this pattern, matching the entries in Leds.
        /// </summary>
        int Count { get; }
        /// <summary>
        /// When true, the LEDs alternate using OnPeriod and OffPeriod instead of staying steadily
        /// on.
        /// </summary>
        bool Flash { get; set; }
        event EventHandler FlashChanged;
        LedCollection Leds { get; }
        /// <summary>
        /// Dark part of a flash cycle; it only matters while Flash is true.
        /// </summary>
        TimeSpan OffPeriod { get; set; }
        event EventHandler OffPeriodChanged;
        TimeSpan OnPeriod { get; set; }
        event EventHandler OnPeriodChanged;
        /// <summary>
        /// Brightness paired with PrimaryColor; each color keeps its own brightness and its own
        /// change event.
        /// </summary>
        double PrimaryBrightness { get; set; }
        Color PrimaryColor { get; set; }
        event EventHandler PrimaryColorChanged;
        event EventHandler PrimaryBrightnessChanged;
        double SecondaryBrightness { get; set; }
        event EventHandler SecondaryBrightnessChanged;
        Color SecondaryColor { get; set; }
        event EventHandler SecondaryColorChanged;
        /// <summary>
        /// Colors the hardware can show; PrimaryColor and SecondaryColor are expected to come from
        /// this set.
        /// </summary>
        IEnumerable<Color> SupportedColors { get; }
    }

    /// <summary>
    /// Specifies the display color mode for a LED.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(LedsResources))]
    public enum LedColorMode
    {
        /// <summary>
        /// The LED is not used and is remaining dark.
        /// </summary>
        Unused,
        /// <summary>
        /// The LED will display the primary color when on, else the secondary color will be used.
        /// </summary>
        PrimarySecondary,
        /// <summary>
        /// The LED will display the secondary color when on, else the primary color will be used.
        /// </summary>
        SecondaryPrimary
    }
}
