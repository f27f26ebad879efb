/*
 * Collects the issues of one validation run; every validator in the tree appends to the same list.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System.Collections.Generic;

    public class ValidationContext
    {
        public ValidationContext()
        {
            this.Issues = new List<ValidationIssue>();
        }

        public IList<ValidationIssue> Issues
        {
            get;
            private set;
        }
    }
}
