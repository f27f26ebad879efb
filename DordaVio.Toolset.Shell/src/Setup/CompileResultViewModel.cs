namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// The results of a compile.
    /// </summary>
    public sealed class CompileResultViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompileResultViewModel"/> class.
        /// </summary>
        /// <param name="success">A value indicating whether the compile was successful (true) or not (false).</param>
        /// <param name="summary">A summary of the compile.</param>
        public CompileResultViewModel(bool success, string summary)
        {
            // Summary is stored as given and may be null. Nothing ties its content to the Success
            // flag.
            Success = success;
            Summary = summary;
        }

        /// <summary>
        /// Gets a value indicating whether the compile was successful (true) or not (false).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Gets a summary of the compile.
        /// </summary>
        public string Summary { get; }
    }
}
