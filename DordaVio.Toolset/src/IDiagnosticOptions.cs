using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The user's choice of showing the resources meant for diagnosing devices.
    /// </summary>
    public interface IDiagnosticOptions : IMarshalByRefObject
    {
        bool ShowDiagnosticResources { get; }

        event EventHandler ShowDiagnosticResourcesChanged;

        bool ShowDebugChannels { get; }

        event EventHandler ShowDebugChannelsChanged;

        /// <summary>
        /// Gets a value indicating whether setups show the button that compiles them as a test.
        /// </summary>
        bool ShowTestCompilationButton { get; }

        /// <summary>
        /// Occurs when <see cref="ShowTestCompilationButton"/> changes.
        /// </summary>
        event EventHandler ShowTestCompilationButtonChanged;
    }
}
