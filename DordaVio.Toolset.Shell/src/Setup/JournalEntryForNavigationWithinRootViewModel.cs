using System;
using DordaVio.Toolset.Setups.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a journal entry for a navigation within a single root view model.
    /// </summary>
    /// <remarks>
    /// There will be at least one JournalEntryForNavigationBetweenRootViewModels associated with each JournalEntryForNavigationWithinRootViewModel.
    /// That entry represents the deep link _into_ the corresponding JournalEntryForNavigationWithinRootViewModel. The
    /// JournalEntryForNavigationWithinRootViewModel primarily combines the Uri together with additional State associated with a
    /// particular root view model.
    /// </remarks>
    internal class JournalEntryForNavigationWithinRootViewModel : JournalEntry
    {
        /// <summary>
        /// State may be null. The root view model may not be.
        /// </summary>
        internal JournalEntryForNavigationWithinRootViewModel(string label, string uri, object state, IRootViewModel rootViewModel)
            : base(label, uri)
        {
            // State is stored before the root view model is checked, but a null root view model
            // still throws before construction completes.
            State = state;

            if (rootViewModel == null)
                throw new ArgumentNullException("rootViewModel");

            // Held weakly so the journal does not keep the root view model alive. Target can
            // become null once it has been collected.
            RootViewModel = new WeakReference(rootViewModel);
        }

        /// <summary>
        /// An object describing the state of a root view model.
        /// </summary>
        internal object State { get; private set; }

        /// <summary>
        /// The root view model navigated to.
        /// </summary>
        internal WeakReference RootViewModel { get; private set; }
    }
}
