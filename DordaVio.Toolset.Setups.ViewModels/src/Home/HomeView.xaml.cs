/*
 * A WPF user control whose only code is a constructor that loads its XAML layout; the class is
 * marked obsolete and carries the NoAutoTitle attribute.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Home
{
    #region Using Directives

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using DordaVio.Diagnostics;
    using DordaVio.Toolset;
    using DordaVio.Toolset.ViewModels;

    using Timer = System.Windows.Threading.DispatcherTimer;

    #endregion Using Directives

    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [NoAutoTitle]
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// A public parameterless constructor lets XAML markup create this control.
        /// </summary>
        public HomeView()
        {
            // Loads the markup and connects named elements; without this call the control renders
            // empty.
            InitializeComponent();
        }
    }
}
