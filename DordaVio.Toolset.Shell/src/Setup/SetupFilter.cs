using System;
using DordaVio.Toolset.Shell.Setup.Tags;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Filters the setups of the repository by name (the words typed) and by tags.
    /// </summary>
    public sealed class SetupFilter : ISetupFilter, IDisposable
    {
        public SetupFilter()
        {
            NameFilter.FilterChanged += Part_FilterChanged;
            TagsFilter.FilterChanged += Part_FilterChanged;
        }

        public event EventHandler FilterChanged;

        public NameFilter NameFilter { get; } = new NameFilter();

        public TagsFilter TagsFilter { get; } = new TagsFilter();

        public bool IsMatch(ISetupInRepositoryViewModel setup)
        {
            return setup != null && NameFilter.IsMatch(setup.Name) && TagsFilter.IsMatch(setup.Tags.Keys);
        }

        public void Dispose()
        {
            NameFilter.FilterChanged -= Part_FilterChanged;
            TagsFilter.FilterChanged -= Part_FilterChanged;
        }

        private void Part_FilterChanged(object sender, EventArgs e)
        {
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
