using Qualefen.BootstrapperApplication;

namespace DordaVio.Toolset.BootstrapperApplication
{
    /// <summary>
    /// Main bootstrapper application for Research Toolset.
    /// </summary>
    public sealed class ToolsetBootstrapper : Qualefen.BootstrapperApplication.Bootstrapper
    {
        /// <summary>
        /// Create our custom bootstrapper object.
        /// </summary>
        public ToolsetBootstrapper()
        {
            // Names a resource key rather than the title text itself; the inherited front end
            // resolves it for the installer window's title.
            TitleProperty = "InstallerTitle";
        }
    }
}
