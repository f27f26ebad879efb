namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// A file of the logging device's setup that the logger stores on the card with each new setup.
    /// </summary>
    public sealed class SetupFile
    {
        public SetupFile(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Gets the path of the file on the device.
        /// </summary>
        public string FilePath { get; }
    }
}
