using System;
namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines a list of possible outing flags.
    /// </summary>
    [Flags]
    public enum OutingFlags
    {
        /// <summary>
        /// Defines no special flags.
        /// </summary>
        None = 0,

        /// <summary>
        /// Defines that the outing was marked for deletion.
        /// </summary>
        MarkedForDeletion = 1,
    }
}
