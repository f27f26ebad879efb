using System.ComponentModel;

namespace DordaVio.Toolset.SendHooks
{
    /// <summary>
    /// Specifies states of send hook.
    /// </summary>
    public enum SendHookState
    {
        /// <summary>
        /// The script is being executed.
        /// </summary>
        [Description("Processing")]
        Processing = 0,
   
        /// <summary>
        /// The script has been executed.
        /// </summary>
        [Description("Completed")]
        Succeeded,

        /// <summary>
        /// There was an error while executing script.
        /// </summary>
        [Description("Error")]
        Failed,
    }
}
