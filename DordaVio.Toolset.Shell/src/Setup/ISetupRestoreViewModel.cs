using System;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// ViewModel for the restoring a setup.
    /// </summary>
    public interface ISetupRestoreViewModel
    {
        /// <summary>
        /// Gets a value representing the name of the setup.
        /// </summary>
        string SetupName { get; }

        /// <summary>
        /// Occurs when this instance is requested to close.
        /// </summary>
        event EventHandler RequestClose;

        /// <summary>
        /// Gets the file path of the setup that was restored.
        /// </summary>
        string RestoredSetupFilePath { get; }

        /// <summary>
        /// Restore and edits the setup.
        /// </summary>
        IParameterlessCommand Restore { get; }

        /// <summary>
        /// Discards the restored setup.
        /// </summary>
        IParameterlessCommand Discard { get; }
    }
}
