/*
 * WPF user control, marked obsolete, whose constructor just builds the markup-defined content.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Leds {
    
    
    /// <summary>
    /// PatternView
    /// </summary>
    [System.ObsoleteAttribute("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class PatternView : System.Windows.Controls.UserControl {
        public PatternView() {
            // Loads the paired XAML so its declared elements exist before use.
            InitializeComponent();
        }
    }
}
