using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A grouping description that groups setups by their project name.
    /// </summary>
    public sealed class SetupProjectGroupDescriptionConverter : SetupGroupDescriptionConverter
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="SetupProjectGroupDescriptionConverter"/> class.
        /// </summary>
        public SetupProjectGroupDescriptionConverter(ISetupRepositoryViewModel setupRepository) 
            : base(setupRepository) { }

        protected override IEnumerable<object> GenerateGroups(ISetupInRepositoryViewModel setup)
        {
            // A null or empty project name falls into the shared NoProject group instead of a
            // group with a blank name.
            object group = StandardSetupGroup.NoProject;
            if (!string.IsNullOrEmpty(setup.ProjectName))
                group = setup.ProjectName;
            // Each setup yields exactly one group.
            yield return group;
        }
    }
}
