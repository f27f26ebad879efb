using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a view model used to describe the status of auxiliary files used in a send operation.
    /// </summary>
    public class MissingAuxiliariesSendViewModel
    {
        internal MissingAuxiliariesSendViewModel(IEnumerable<string> foundComponents, IEnumerable<string> missingComponents)
        {
            // Names are joined with a comma and no space. An empty sequence gives an empty string.
            FoundComponents = string.Join(",", foundComponents);
            MissingComponents = string.Join(",", missingComponents);
        }

        /// <summary>
        /// Text representing the names of all the found auxiliary files that should be sent.
        /// </summary>
        public string FoundComponents { get; private set; }

        /// <summary>
        /// Text representing the names of all the missing auxiliary files that should be sent.
        /// </summary>
        public string MissingComponents { get; private set; }
    }
}
