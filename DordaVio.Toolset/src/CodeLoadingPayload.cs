using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset {
    /// <summary>
    /// A class that contains the file to be loaded to the remote device along with the command and file version combinations it supports
    /// </summary>
    public class CodeLoadingPayload {
        /// <summary>
        /// Source name passed to Log.Add for every entry written by this class.
        /// </summary>
        private const string s_source = "CodeLoadingPayload";

        /// <summary>
        /// Constructs a new CodeLoadingPayload with the specified target command interface, file stream and version combinations.
        /// </summary>
        /// <param name="target">A text string describing the target command interface</param>
        /// <param name="section">The section of the payload</param>
        /// <param name="ancillaryDevice">a device qualifier for the device's firmware, for example OS or FPGA</param>
        /// <param name="port">the port number (for firmware loading)</param>
        /// <param name="source">A System.IO.Stream object holding the file to be loaded.</param>
        /// <param name="componentVersions">A System.Collections.Generic.IEnumerable object holding the version combinations this firmware file supports</param>
        /// <exception cref="System.ArgumentNullException">target, section, source or version combinations are null</exception>
        public CodeLoadingPayload(string target, string section, string ancillaryDevice, int port, Stream source, IEnumerable<ComponentVersion> componentVersions) {
            if (String.IsNullOrEmpty(target)) {
                throw new ArgumentNullException("target");
            }
            if (String.IsNullOrEmpty(section)) {
                throw new ArgumentNullException("section");
            }
            if (componentVersions == null) {
                throw new ArgumentNullException("componentVersions");
            }

            // The sequence is enumerated here and again on every later use, so it should yield the
            // same items each time; a null element throws NullReferenceException rather than
            // ArgumentNullException.
            foreach (ComponentVersion cv in componentVersions) {
                if (String.IsNullOrEmpty(cv.Description)) {
                    // Description must be non-empty because ExistsOnDevice reads its Length and
                    // uses it as a prefix.
                    throw new ArgumentNullException("componentVersions");
                }
            }
            // Reading Length requires a seekable stream; a non-seekable one throws
            // NotSupportedException instead of ArgumentNullException.
            if (source == null || source.Length <= 0) {
                throw new ArgumentNullException("source");
            }

            Target = target;
            Section = section;
            // Normalised so later readers never see null.
            AncillaryDevice = ancillaryDevice ?? String.Empty;
            Port = port;
            Source = source;
            ComponentVersions = componentVersions;
        }

        /// <summary>
        /// Gets the file source as a System.IO.Stream object.
        /// </summary>
        public Stream Source { get; private set; }
        /// <summary>
        /// A text string describing the target command interface
        /// </summary>
        public string Target { get; private set; }
        /// <summary>
        /// Gets the section of the payload
        /// </summary>
        public string Section { get; private set; }

        /// <summary>
        /// A System.Collections.Generic.IEnumerable object holding the version combinations this firmware file supports.
        /// </summary>
        public IEnumerable<ComponentVersion> ComponentVersions { get; private set; }
        /// <summary>
        /// Gets the device qualifier for the device's firmware, for example OS or FPGA
        /// </summary>
        public string AncillaryDevice { get; private set; }
        /// <summary>
        /// Gets the port number for firmware update
        /// </summary>
        public int Port { get; private set; }
        /// <summary>
        /// Gets a string representation of the list of component names on the target
        /// </summary>
        public string ComponentNamesString {
            get {
                StringBuilder builder = new StringBuilder();
                builder.Append("[");
                bool first = true;
                foreach (ComponentVersion cv in ComponentVersions) {
                    if (first) {
                        first = false;
                    } else {
                        // Yields "[A, B]" for components A and B, and "[]" for an empty set.
                        builder.AppendFormat(CultureInfo.CurrentCulture, ", ");
                    }
                    builder.Append(cv.Name);
                }
                builder.Append("]");
                return builder.ToString();
            }
        }

        /// <summary>
        /// Check the payload exists on the device
        /// (i.e. check the version matches what is currently running).
        /// </summary>
        /// <param name="deviceComponents">The list of applications that the device has just reported</param>
        /// <param name="deviceName">Device name for log entries</param>
        /// <param name="state">String to show in logs detailing the device's firmware state</param>
        /// <param name="errors">An empty List of strings to store any localised error strings in.
        /// The parameter can be null to prevent error messages creation if they are not required</param>
        /// <returns>True if device has the identically matching firmware version, otherwise false</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DordaVio.Toolset.CodeLoadingPayload.AddLogEntry(System.Boolean,System.String,System.String,System.String,System.Object[])")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3",
            Justification = "Argument IS validated")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public bool ExistsOnDevice(IEnumerable<IDeviceComponent> deviceComponents, string deviceName, string state, List<string> errors) {
            // Validation order decides which ArgumentNullException a caller sees when several
            // arguments are bad.
            if (deviceComponents == null) {
                throw new ArgumentNullException("deviceComponents");
            }
            if (String.IsNullOrEmpty(deviceName)) {
                throw new ArgumentNullException("deviceName");
            }
            // State is required only when errors are collected; with errors null it may be null or
            // empty.
            if (errors != null && String.IsNullOrEmpty(state)) {
                throw new ArgumentNullException("state", "If errors are being requested, state must be supplied");
            }

            bool generatingErrorMessages = errors != null;
            bool returnValue = true;
            // Every component is checked and returnValue is never reset to true, so all mismatches
            // are reported rather than just the first; an empty ComponentVersions returns true.
            foreach (ComponentVersion packageComponent in ComponentVersions) {
                // SingleOrDefault throws InvalidOperationException if the device reports two
                // components with the same name; matching is case-sensitive.
                IDeviceComponent boxComponent = deviceComponents.SingleOrDefault(c => c.Name == packageComponent.Name);
                if (boxComponent != null) {
                    // A reported version number takes precedence; the description is consulted
                    // only when the device gives no number.
                    if (boxComponent.Version != null) {
                        // Version overrides == to compare values, so equal numbers in different
                        // instances match; a null package Version never equals a non-null box
                        // Version.
                        if (boxComponent.Version != packageComponent.Version) {
                            if (generatingErrorMessages) {
                                // Logging and error collection both happen only when errors is
                                // supplied, so AddLogEntry always logs at Error severity here.
                                AddLogEntry(generatingErrorMessages, deviceName, state, "'{0}' version number mismatch (package {1}, box {2})", packageComponent.Name, packageComponent.Version, boxComponent.Version);
                                errors.Add(String.Format(CultureInfo.CurrentCulture, DordaVio.Toolset.Properties.Resources.Error_FirmwareUpdateVersionMismatch, packageComponent.Name, packageComponent.Version, boxComponent.Version));
                            }
                            returnValue = false;
                        }
                    } else {
                        if (!String.IsNullOrEmpty(boxComponent.VersionDescription)) {
                            // there is a description - check whether it matches the package
                            bool mismatch = false;
                            if (!String.IsNullOrEmpty(packageComponent.MatchPattern)) {
                                // IsMatch finds a match anywhere in the text unless the pattern is
                                // anchored; an invalid pattern throws ArgumentException.
                                mismatch = !Regex.IsMatch(boxComponent.VersionDescription, packageComponent.MatchPattern);
                            } else if (boxComponent.VersionDescription != packageComponent.Description) {
                                // A longer box description still matches if it starts with the
                                // package description, ignoring case, and the next character is
                                // whitespace. For example, package "1.2" matches box "1.2 build 7"
                                // but not "1.23" or "1.2-rc". An equal-length text that differs
                                // only in case fails, because the exact check above is
                                // case-sensitive.
                                if ((boxComponent.VersionDescription.Length <= packageComponent.Description.Length) ||
                                       !boxComponent.VersionDescription.StartsWith(packageComponent.Description, StringComparison.OrdinalIgnoreCase) ||
                                       !Char.IsWhiteSpace(boxComponent.VersionDescription[packageComponent.Description.Length])) {
                                    mismatch = true;
                                }
                            }
                            if (mismatch) {
                                if (generatingErrorMessages) {
                                    AddLogEntry(generatingErrorMessages, deviceName, state, "'{0}' version description mismatch (package '{1}', box '{2}')", packageComponent.Name, packageComponent.Description, boxComponent.VersionDescription);
                                    // The same resource message as a number mismatch is reused,
                                    // filled with descriptions instead of versions.
                                    errors.Add(String.Format(CultureInfo.CurrentCulture, DordaVio.Toolset.Properties.Resources.Error_FirmwareUpdateVersionMismatch, packageComponent.Name, packageComponent.Description, boxComponent.VersionDescription));
                                }
                                returnValue = false;
                            }
                        } else {
                            // no description at all
                            if (generatingErrorMessages) {
                                AddLogEntry(generatingErrorMessages, deviceName, state, "'{0}' version information not supplied by the box", packageComponent.Name);
                                errors.Add(String.Format(CultureInfo.CurrentCulture, DordaVio.Toolset.Properties.Resources.Error_FirmwareUpdateMissingVersionInformation, packageComponent.Name));
                            }
                            returnValue = false;
                        }
                    }
                } else {
                    // no box version at all
                    if (generatingErrorMessages) {
                        AddLogEntry(generatingErrorMessages, deviceName, state, "'{0}' not found on box", packageComponent.Name);
                        errors.Add(String.Format(CultureInfo.CurrentCulture, DordaVio.Toolset.Properties.Resources.Error_FirmwareUpdateUnrecognisedComponent, packageComponent.Name));
                    }
                    returnValue = false;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Because callers pass only true, the Debug branch is never taken here.
        /// </summary>
        private void AddLogEntry(bool generatingErrors, string deviceName, string state, string message, params object[] parameterValues) {
            if (String.IsNullOrEmpty(message)) {
                throw new ArgumentNullException("message");
            }
            // Placeholders {0}-{4} are filled now, and the caller's message keeps its own {0}..
            // for Log.Add to fill from parameterValues. A literal brace in deviceName, Target,
            // state or a component name would therefore reach the second formatting pass.
            string finalMessage = String.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')", deviceName, message, ComponentNamesString, Target, state);
            Log.Add(generatingErrors ? Severity.Error : Severity.Debug, s_source, finalMessage, parameterValues);
        }
    }
}
