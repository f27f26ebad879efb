using System;
using System.AddIn.Contract;

namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// The actions of a device, made in the application domain of the device's metadata: whether there are any, and
    /// their view, handed across the domain boundary as a native handle contract.
    /// </summary>
    public interface IInnerDeviceActionsContext : IDisposable
    {
        bool HasActions { get; }

        INativeHandleContract ActionsViewHandle { get; }
    }
}
