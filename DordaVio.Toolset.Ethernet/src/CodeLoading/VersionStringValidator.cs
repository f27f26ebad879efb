/*
 * Checks a version string by trying to build a System.Version from it and turning any exception
 * into a readable message. The constructor only stores the string. Error parses it again on every
 * read, and Success reads Error, so each call repeats the check.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    class VersionStringValidator
    {
        #region Construction

        public VersionStringValidator (string versionString)
        {
            m_versionString = versionString;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A parsable string leaves Error as string.Empty, so this is true. For example, "1.2"
        /// succeeds and "1" fails.
        /// </summary>
        public bool Success { get { return string.IsNullOrEmpty (Error); } }

        [SuppressMessage ("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Version")]
        public string Error
        {
            get
            {
                string result = string.Empty;

                // The instance is built only to see whether it throws. ArgumentOutOfRangeException
                // derives from ArgumentException, so it has to be caught first. A null string
                // throws ArgumentNullException, which falls to the component-count message. For
                // example, "1.x" throws FormatException.
                try
                {
                    new System.Version (m_versionString);
                }
                catch (ArgumentOutOfRangeException)
                {
                    result = "A major, minor, build, or revision component is less than zero.";
                }
                catch (ArgumentException)
                {
                    result = "Number has fewer than two components or more than four components.";
                }
                catch (FormatException)
                {
                    result = "At least one component of version does not parse to an integer.";
                }
                catch (OverflowException)
                {
                    result = "At least one component of version represents a number greater than MaxValue.";
                }

                return result;
            }
        }

        #endregion

        #region Private Variables

        private string m_versionString;

        #endregion
    }
}
