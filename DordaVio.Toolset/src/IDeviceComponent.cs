using Qualefen.Chp.Communication.Connectivity;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A firmware component reported by a device (name, version and its description), as the
    /// Toolset hands it across AppDomains.
    /// </summary>
    public interface IDeviceComponent : IFirmwareUpdateDeviceComponent, IMarshalByRefObject
    {
    }
}
