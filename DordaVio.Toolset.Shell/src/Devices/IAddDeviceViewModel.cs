/*
 * A model exposing only a settable IsVisible flag.
 */
namespace DordaVio.Toolset.Shell.Devices
{
    public interface IAddDeviceViewModel
    {
        bool IsVisible { get; set; }
    }
}
