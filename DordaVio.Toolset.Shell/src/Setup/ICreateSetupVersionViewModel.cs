using System;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// ViewModel for creating new setup versions
    /// </summary>
    public interface ICreateSetupVersionViewModel
    {
        /// <summary>
        /// Description of the operation being carried out with the setup version
        /// i.e Save, Import, Merge etc.
        /// </summary>
        string Description { get; }
        
        /// <summary>
        /// The version control options in the create dialog.
        /// </summary>
        IVersionControlViewModel VersionControl { get; }
        
        /// <summary>
        /// The changelog view model mapped in the create dialog.
        /// </summary>
        IChangelogViewModel Changelog { get; }
        
        /// <summary>
        /// Fired when the setup is created.
        /// </summary>
        event EventHandler Created;

        /// <summary>
        /// Command to create a new version.
        /// </summary>
        SimpleCommand Create { get; }
    }
}
