/*
 * Tracker row for a resource itself. The internal constructor accepts only a Resource, so the
 * property's cast back holds.
 */
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ResourceTrackerResourceViewModel : ResourceTrackerEntryViewModel
    {
        internal ResourceTrackerResourceViewModel(Resource resource) : base(resource) { }

        public Resource Resource
        {
            get
            {
                return (Resource)SetupElement;
            }
        }
    }
}
