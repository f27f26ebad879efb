using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.FileHandling
{
    /// <summary>
    /// The new name of a file being renamed: valid when it is not empty, holds no character a file name may not
    /// hold, is not longer than the limit and is not the name of another file.
    /// </summary>
    public class RenameFileViewModel : NotifyPropertyChangedBase, IDataErrorInfo
    {
        private readonly string m_currentFileName;
        private readonly Func<string, bool> m_isNameInUse;
        private readonly int m_maxFileNameLength;
        private string m_newName;

        public RenameFileViewModel(string currentFileName, Func<string, bool> isNameInUse, int maxFileNameLength)
        {
            m_currentFileName = currentFileName ?? string.Empty;
            m_isNameInUse = isNameInUse;
            m_maxFileNameLength = maxFileNameLength;
            m_newName = m_currentFileName;
        }

        /// <summary>
        /// Gets or sets the new name of the file.
        /// </summary>
        public string NewName
        {
            get { return m_newName; }
            set
            {
                if (m_newName != value)
                {
                    m_newName = value;
                    OnPropertyChanged(nameof(NewName));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// Gets whether the new name may be used.
        /// </summary>
        public bool IsValid => string.IsNullOrEmpty(Validate());

        public string Error => Validate() ?? string.Empty;

        public string this[string columnName] => columnName == nameof(NewName) ? Validate() ?? string.Empty : string.Empty;

        /// <summary>
        /// Gets what is wrong with the new name, or null when nothing is.
        /// </summary>
        private string Validate()
        {
            string name = m_newName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return "A name must be given.";
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return "The name holds a character that a file name may not hold.";
            }

            if (m_maxFileNameLength > 0 && name.Length > m_maxFileNameLength)
            {
                return string.Format("The name may hold at most {0} characters.", m_maxFileNameLength);
            }

            if (!string.Equals(name, m_currentFileName, StringComparison.OrdinalIgnoreCase) && m_isNameInUse != null && m_isNameInUse(name))
            {
                return "The name is in use.";
            }

            return null;
        }
    }
}
