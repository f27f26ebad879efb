/*
 * A user control for a list of CAN packets, whose code does nothing but load its markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for CanPacketsView.xaml
    /// </summary>
    [HandlesScrolling]
    [NoAutoTitle]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class CanPacketsView : UserControl
    {
        public CanPacketsView()
        {
            // Without this call the markup's elements are never built and the control stays empty.
            InitializeComponent();
        }
    }
}
