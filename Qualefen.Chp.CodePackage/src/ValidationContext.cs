using System.Collections.Generic;
using Qualefen.Chp.CodePackage;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Container for the result of a validation operation
    /// </summary>
    public class ValidationContext
    {
	    /// <summary>
        /// Create a new ValidationContext, populating the empty container with new ValidationIssue's
	    /// </summary>
        public ValidationContext()
        {            
            // Issues are appended by validators; an empty list means no problems were found.
            Issues = new List<ValidationIssue>();
        }

        /// <summary>
        /// List of the <see cref="ValidationIssue"/>'s identified during the validation
        /// </summary>
        public IList<ValidationIssue> Issues { get; private set; }
    }
}
