/*
 * Checks whether a string parses as a System.Version and, if not, turns the exception from the
 * System.Version constructor into a readable message. Success is just an empty Error, so each read
 * of either property parses the string again.
 */
using System;

namespace Qualefen.Chp.CodePackage
{
    internal class VersionStringValidator
    {
        private string m_versionString;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="versionString"></param>
        public VersionStringValidator(string versionString)
        {
            m_versionString = versionString;
        }

        /// <summary>
        /// Is the version valid
        /// </summary>
        public bool Success
        {
            get
            {
                return string.IsNullOrEmpty(Error);
            }
        }

        /// <summary>
        /// If the version is invalid, this string describes the problem
        /// </summary>
        public string Error
        {
            get
            {
                string error = String.Empty;

                try
                {
                    System.Version version = new System.Version(m_versionString);
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    // ArgumentOutOfRangeException derives from ArgumentException, so this handler
                    // must stay ahead of the ArgumentException one, or a negative part such as
                    // "1.-1" would get the component-count message.
                    error = "A major, minor, build, or revision component is less than zero.";
                }
                catch (System.ArgumentException)
                {
                    // A null string raises ArgumentNullException, which is also caught here, so
                    // null is reported with this component-count message, the same as "1".
                    error = "Number has fewer than two components or more than four components.";
                }
                catch (System.FormatException)
                {
                    error = "At least one component of version does not parse to an integer.";
                }
                catch (System.OverflowException)
                {
                    error = "At least one component of version represents a number greater than MaxValue.";
                }

                return error;
            }
        }
    }
}
