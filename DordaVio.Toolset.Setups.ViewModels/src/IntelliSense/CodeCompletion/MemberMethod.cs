using System;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    /// <summary>
    /// Kind of member offered by code completion.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    enum MemberType
    {
        Channel,

        Constant,

        Lut,

        Expression,

        /// <summary>
        /// Not yet known (a special function's member before its name is read).
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// Kind of method offered by code completion; unlike MemberType it adds functions, operators
    /// and registers.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    enum MethodType
    {
        Channel,

        Constant,

        Lut,

        Function,

        Operator,

        Register,
    }
}
