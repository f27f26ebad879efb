namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// A device an auxiliary device can be associated with, by the metafile name and serial number that the
    /// association operation sends.
    /// </summary>
    public class AssociableDeviceViewModel
    {
        public AssociableDeviceViewModel(string metafileName, int serialNumber)
        {
            MetafileName = metafileName;
            SerialNumber = serialNumber;
        }

        public string MetafileName { get; }

        public int SerialNumber { get; }
    }
}
