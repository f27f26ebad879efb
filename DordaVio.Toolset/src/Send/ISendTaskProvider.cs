using System.Collections.Generic;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Encapsulates a data item that inserts tasks into the overall send process
    /// when present in a device context.
    /// </summary>
    public interface ISendTaskProvider
    {
        /// <summary>
        /// Generates a progressive collection of send tasks.
        /// </summary>
        /// <returns>Progressive generation of tasks to perform.</returns>
        IEnumerable<ISendTask> GenerateSendTasks(SendTaskGenerationParameters parameters);
    }
}
