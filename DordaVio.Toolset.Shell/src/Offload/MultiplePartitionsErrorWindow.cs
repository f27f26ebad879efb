using System;
using System.Windows;
using DordaVio.Diagnostics;
using DordaVio.Toolset.RemovableStorage.Manager;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// The error window shown when an RLU has multiple partitions.
    /// </summary>
    public partial class MultiplePartitionsErrorWindow : Window
    {
        public MultiplePartitionsErrorWindow(RemovableStorageDevice device)
        {
            // The device is the DataContext, so the window's bindings read their values straight
            // from it.
            if (device == null) { throw new ArgumentNullException("device"); }
            
            DataContext = device;

            InitializeComponent();
        }
    }
}
