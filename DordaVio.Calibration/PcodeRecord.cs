namespace DordaVio.Calibration
{
    using System;

    /// <summary>
    /// The calculation of a math channel in the compiled form ("pcode") the logger and the data
    /// access engine run. It is carried as XML (see <see cref="System.Xml.Serialization.XmlSerializer"/>)
    /// in setups, data sets and data files.
    /// </summary>
    [Serializable]
    public partial class PcodeRecord
    {
        /// <summary>
        /// Initializes a new, empty instance (for the XML serializer).
        /// </summary>
        public PcodeRecord()
        {
        }

        /// <summary>
        /// Initializes a new instance for the named channel with its compiled calculation.
        /// </summary>
        public PcodeRecord(string name, byte[] code)
        {
            Name = name;
            Code = code;
        }

        /// <summary>
        /// Gets or sets the name of the channel the calculation gives.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the compiled calculation.
        /// </summary>
        public byte[] Code { get; set; }
    }
}
