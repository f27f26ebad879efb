/*
 * Device fields that a device list can be ordered by.
 */
namespace DordaVio.Toolset.Shell.Devices
{
    public enum DeviceOrdering { Product, Category, Id, Name, SerialNumber };
}
