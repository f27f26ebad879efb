using System.IO;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// Writes merge instructions together with a setup into one serialized merge file stream.
    /// </summary>
    internal interface IMetadataAppDomainMergeInstructions
    {
        /// <summary>
        /// Serializes merge instructions and setup and returns a stream that represents a serialized merge file.
        /// </summary>
        /// <param name="setup">The setup to include in the serialization.</param>
        /// <returns>A stream that represents the serialized instructions and setup.</returns>
        Stream Serialize(DordaVio.Toolset.Setups.Setup setup);
    }
}
