using System;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents an entry in a navigation journal.
    /// </summary>
    public abstract class JournalEntry
    {
        /// <summary>
        /// Creates a new instance of the <see cref="JournalEntry"/> class.
        /// </summary>;
        protected JournalEntry(String label, String uri)
        {
            // An empty label or URI is rejected the same way as null, so every entry always has
            // both values.
            if (String.IsNullOrEmpty(label))
                throw new ArgumentNullException("label");
            if (String.IsNullOrEmpty(uri))
                throw new ArgumentNullException("uri");

            // Both values are set only here, and every entry is treated as immutable after this
            // point. The journal's change events depend on that.
            Label = label;
            Uri = uri;
        }

        /// <summary>
        /// The journal label for the entry.
        /// </summary>
        public String Label { get; private set; }

        /// <summary>
        /// The URI of the primary content.
        /// </summary>;
        public String Uri { get; private set; }
    }
}
