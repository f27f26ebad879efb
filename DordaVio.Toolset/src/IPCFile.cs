namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a file open in Lorlaria Toolbox.
    /// </summary>
    public interface IPCFile
    {
        /// <summary>
        /// Name shown to the user for the open file.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Action name associated with the file.
        /// </summary>
        string Verb { get; set; }
    }
}
