using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// Filters setups by their tags: with no tags chosen every setup passes; otherwise a setup passes when it has any
    /// (Or) or all (And) of the chosen tags.
    /// </summary>
    public class TagsFilter
    {
        private List<string> m_filter = new List<string>();
        private TagsFilterMode m_mode;

        public event EventHandler FilterChanged;

        /// <summary>
        /// Gets or sets the tags chosen.
        /// </summary>
        public IEnumerable<string> Filter
        {
            get { return m_filter; }
            set
            {
                var filter = (value ?? Enumerable.Empty<string>()).ToList();
                if (!filter.SequenceEqual(m_filter))
                {
                    m_filter = filter;
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a setup must have any or all of the chosen tags.
        /// </summary>
        public TagsFilterMode Mode
        {
            get { return m_mode; }
            set
            {
                if (m_mode != value)
                {
                    m_mode = value;
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsMatch(IEnumerable<string> tags)
        {
            if (m_filter.Count == 0)
            {
                return true;
            }

            var setupTags = new HashSet<string>(tags ?? Enumerable.Empty<string>());
            return m_mode == TagsFilterMode.And ? m_filter.All(setupTags.Contains) : m_filter.Any(setupTags.Contains);
        }
    }
}
