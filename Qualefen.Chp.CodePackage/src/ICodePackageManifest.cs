using System.Collections.Generic;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// The manifest (content.xaml) of a code package.
    /// </summary>
    public interface ICodePackageManifest
    {
        /// <summary>
        /// Gets the title of the package.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets the description of the package.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the message shown before the package is sent.
        /// </summary>
        string PreSendDisclaimerMessage { get; }

        /// <summary>
        /// Gets the time the device is given to receive the next CODE file block.
        /// </summary>
        int SendTimeoutSeconds { get; }

        /// <summary>
        /// Gets the message shown during the send timeout.
        /// </summary>
        string SendTimeoutMessage { get; }

        /// <summary>
        /// Gets the code files of the package.
        /// </summary>
        IList<ICodeFile> CodeFiles { get; }

        /// <summary>
        /// Gets the PC files of the package.
        /// </summary>
        IList<IPCFile> PCFiles { get; }

        /// <summary>
        /// Gets the metadata file, or null when there is none.
        /// </summary>
        IMetadataFile MetadataFile { get; }

        /// <summary>
        /// Gets the breaking change, or null when there is none.
        /// </summary>
        IBreakingChange BreakingChange { get; }
    }
}
