namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    using System;
    using System.Windows.Controls;

    /// <summary>
    /// The page of the setup locking node: for each node that can be locked, its locking options.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class SetupLockingNodeView : UserControl
    {
        public SetupLockingNodeView()
        {
            InitializeComponent();
        }
    }
}
