/*
 * Subclasses the bootstrapper and changes only the title property it uses.
 */
using Qualefen.BootstrapperApplication;

namespace DordaVio.CalTool.BootstrapperApplication {
    public class CalToolBootstrapper : Bootstrapper {
        public CalToolBootstrapper() : base() {
            // Runs after the base constructor, so this value replaces any set there.
            base.TitleProperty = "InstallerTitle";
        }
    }
}
