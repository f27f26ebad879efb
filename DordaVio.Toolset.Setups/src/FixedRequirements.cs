using System;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Values indicating how are the fixed setup elements flagged as required or essential are treated
    /// </summary>
    [Flags]
    public enum FixedRequirements
    {
        /// <summary>
        /// The required and essential statuses are controlled from the context of the setup.
        /// </summary>
        None = 0,
        /// <summary>
        /// Fixed elements are required unless the setup states otherwise.
        /// </summary>
        RequiredOnSystem = 1,
        /// <summary>
        /// Fixed elements are essential (i.e. they cannot be locked) unless the setup states otherwise.
        /// </summary>
        Essential = 2
    }

}
