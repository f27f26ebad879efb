namespace DordaVio.Toolset.Setups.ViewModels.Leds
{
    using System.Windows.Controls;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// LED configuration node view.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [NoAutoTitle]
    [HandlesScrolling]
    public partial class LedConfigurationNodeView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LedConfigurationNodeView"/> class.
        /// </summary>
        public LedConfigurationNodeView()
        {
            // InitializeComponent loads the paired XAML markup; without it the control has no
            // content, and the generated class requires it before use.
            this.InitializeComponent();
        }
    }
}
