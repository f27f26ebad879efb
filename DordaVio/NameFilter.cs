namespace DordaVio
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Filters names by the text a user types: a name passes when every word of the filter text
    /// appears in it, in any case and any order. An empty filter passes every name.
    /// </summary>
    public class NameFilter
    {
        private static readonly char[] s_separators = { ' ', '\t' };
        private string m_filter = string.Empty;
        private string[] m_words = new string[0];

        /// <summary>
        /// Raised when <see cref="Filter"/> changes.
        /// </summary>
        public event EventHandler FilterChanged;

        /// <summary>
        /// Gets or sets the filter text; null is taken as empty.
        /// </summary>
        public string Filter
        {
            get { return m_filter; }
            set
            {
                value = value ?? string.Empty;
                if (value != m_filter)
                {
                    m_filter = value;
                    m_words = value.Split(s_separators, StringSplitOptions.RemoveEmptyEntries);
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the filter lets every name pass.
        /// </summary>
        public bool IsEmpty => m_words.Length == 0;

        /// <summary>
        /// Determines whether a name passes the filter.
        /// </summary>
        public bool IsMatch(string name)
        {
            if (m_words.Length == 0)
                return true;
            if (string.IsNullOrEmpty(name))
                return false;

            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            foreach (string word in m_words)
            {
                if (compare.IndexOf(name, word, CompareOptions.IgnoreCase) < 0)
                    return false;
            }

            return true;
        }
    }
}
