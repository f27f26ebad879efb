using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Tells the installer engine which class to create.
[assembly: BootstrapperApplication(typeof(DordaVio.Toolset.BootstrapperApplication.ToolsetBootstrapper))]
