namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Describes an ancillary device of a setup.
    /// </summary>
    public class SetupAncillaryDevice
    {
        /// <summary>
        /// Instances are created only within this assembly; the properties never change afterwards.
        /// </summary>
        internal SetupAncillaryDevice(string name, bool isAuxiliary)
        {
            Name = name;
            IsAuxiliary = isAuxiliary;
        }

        /// <summary>
        /// Gets the name of the ancillary device.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the ancillary device is an auxiliary.
        /// </summary>
        public bool IsAuxiliary { get; private set; }
    }
}
