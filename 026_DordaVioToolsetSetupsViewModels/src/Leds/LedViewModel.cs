namespace DordaVio.Toolset.Setups.ViewModels.Leds {
    using System;
    using DordaVio.Toolset.Setups.Leds;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// Wraps one LED and cycles its color mode on each toggle.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedViewModel : ViewModelBase {

        internal LedViewModel(Led led) 
            : base(led) {
            
            Led = led;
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
        /// Cycle is Off, Pattern, then Custom only when the pattern flashes, otherwise straight
        /// back to Off; any other enum value throws.
        /// </summary>
        private void ToggleMode() {
            switch (Led.ColorMode) {
                case LedColorMode.Off:
                    Led.ColorMode = LedColorMode.Pattern;
                    break;
                case LedColorMode.Pattern:
                    Led.ColorMode = Led.Pattern.Flash ? LedColorMode.Custom : LedColorMode.Off;
                    break;
                case LedColorMode.Custom:
                    Led.ColorMode = LedColorMode.Off;
                    break;
                default:
                    throw new UnexpectedEnumValueException("led", (Int32)Led.ColorMode, typeof(LedColorMode));
            }
        }
    }

}
