using System.Globalization;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating PCFile elements
    /// </summary>
    public class PCFileValidator : CodePackageElementValidator
    {
        private PCFile m_pcFile;

        /// <summary>
        /// Create a PCFile validator
        /// </summary>
        /// <param name="pcFile">PCFile to validate</param>
        public PCFileValidator(PCFile pcFile)
        {
            // Three independent checks, so every empty field is reported in a single pass.
            m_pcFile = pcFile;
        }


        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Validate the display name field
            if (string.IsNullOrEmpty(m_pcFile.DisplayName))
            {
                // Unlike the other two messages this one is not prefixed, since there is no
                // display name to show.
                AddCriticalIssue(Properties.Resources.DisplayNameIsEmpty);
            }
                        
            // Validate the path field
            if (string.IsNullOrEmpty(m_pcFile.Path))
            {
                AddCriticalIssue(FormatError(Properties.Resources.PathIsEmpty));
            }

            // Validate the verb field
            if (string.IsNullOrEmpty(m_pcFile.Verb))
            {
                AddCriticalIssue(FormatError(Properties.Resources.VerbIsEmpty));
            }
            
        }

        private string FormatError(string message)
        {
            string information;

            // Falls back to a generic "PCFile:" prefix when the display name is empty.
            if (!string.IsNullOrEmpty(m_pcFile.DisplayName))
            {
                information = string.Format(CultureInfo.CurrentCulture, "PCFile \"{0}\": {1}", m_pcFile.DisplayName, message);
            }
            else
            {
                information = string.Format(CultureInfo.CurrentCulture, "PCFile: {0}", message);
            }

            return information;
        }
    }
}
