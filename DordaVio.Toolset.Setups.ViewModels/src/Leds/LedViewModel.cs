/*
 * Wraps a single LED and exposes a command that steps its color mode through a cycle whose length
 * depends on whether the owning pattern flashes.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Leds {
    using System;
    using DordaVio.Toolset.Setups.Leds;
    using DordaVio.Toolset.ViewModels;

    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedViewModel : ViewModelBase {

        internal LedViewModel(Led led) 
            : base(led) {
            
            Led = led;
            // ToggleMode writes to the Led model directly, and nothing in this class raises a
            // change notification for the mode.
            ToggleModeCommand = new ParameterlessCommand(ToggleMode);
        }

        public Led Led {
            get;
            private set;
        }

        public ParameterlessCommand ToggleModeCommand {
            get;
            private set;
        }

        /// <summary>
        /// Cycle is Unused, PrimarySecondary, then SecondaryPrimary only when the pattern flashes,
        /// otherwise straight back to Unused; any other enum value throws.
        /// </summary>
        private void ToggleMode() {
            switch (Led.ColorMode) {
                case LedColorMode.Unused:
                    Led.ColorMode = LedColorMode.PrimarySecondary;
                    break;
                case LedColorMode.PrimarySecondary:
                    Led.ColorMode = Led.Pattern.Flash ? LedColorMode.SecondaryPrimary : LedColorMode.Unused;
                    break;
                // If Flash is switched off while an LED is SecondaryPrimary, the next toggle still
                // goes to Unused.
                case LedColorMode.SecondaryPrimary:
                    Led.ColorMode = LedColorMode.Unused;
                    break;
                default:
                    throw new UnexpectedEnumValueException("led", (Int32)Led.ColorMode, typeof(LedColorMode));
            }
        }
    }

}
