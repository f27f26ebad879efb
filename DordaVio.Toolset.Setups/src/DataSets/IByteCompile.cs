namespace DordaVio.Toolset.Setups.DataSets
{
    /// <summary>
    /// Interface for byte data to implement when working with data sets
    /// </summary>
    public interface IByteCompile
    {
        /// <summary>
        /// Compile data set bytes into the binary blob
        /// </summary>
        /// <param name="stream">The stream</param>
        void Compile(System.IO.Stream stream);
        /// <summary>
        /// Decompile the data set binary blob into its bytes
        /// </summary>
        /// <param name="stream">The stream</param>
        void Decompile(System.IO.Stream stream);
        /// <summary>
        /// get the length (in bytes) of the data in the blob after it is compiled
        /// </summary>
        long GetCompiledLength();
    }
}
