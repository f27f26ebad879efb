/*
 * Code-behind for a WPF user control whose content comes entirely from its XAML markup.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    using DordaVio.Toolset.ViewModels;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    /// <summary>
    /// Interaction logic for AlarmsNodeView.xaml
    /// </summary>
    [NoAutoTitle]
    [HandlesScrolling]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class AlarmsNodeView : UserControl {
        public AlarmsNodeView() {
            // Builds the elements declared in the XAML; without this call the control would stay
            // empty.
            this.InitializeComponent();
        }
    }
}
