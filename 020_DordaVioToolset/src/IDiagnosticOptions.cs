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
    }
}
