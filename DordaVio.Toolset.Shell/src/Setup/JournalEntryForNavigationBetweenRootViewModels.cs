namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A journal entry for a navigation to another element, which may show another root view model: going back to
    /// it navigates to the element's URI again.
    /// </summary>
    internal class JournalEntryForNavigationBetweenRootViewModels : JournalEntry
    {
        internal JournalEntryForNavigationBetweenRootViewModels(string label, string uri)
            : base(label, uri)
        {
        }
    }
}
