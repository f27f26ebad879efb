using System;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// A capability for send task to process progressesive updates.
    /// </summary>
    public interface IReportsProgress
    {
        /// <summary>
        /// Gets an operation that reports the progress (as a proportion 0-1.0).
        /// </summary>
        IProgress<double> ProgressProportion { get; set; }

        /// <summary>
        /// Gets an operation that reports a textual explanation of the progress.
        /// </summary>
        IProgress<string> ProgressDetails { get; set; }
    }
}
