using System;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    /// <summary>
    /// The lexer states of the equation parser, by their index in the scheme (Definitions/XmlScheme.xml).
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    enum EquationSyntaxState
    {
        /// <summary>
        /// The "normal" state, first in the scheme: lexing starts in it and returns to it after an error.
        /// </summary>
        Context = 0,
    }
}
