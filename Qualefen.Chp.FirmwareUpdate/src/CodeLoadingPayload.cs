/*
 * Wraps one firmware code file and its data stream with the list of component versions the package
 * expects, and checks those expectations against what a device reports. The constructor rejects a
 * null code file, a null version list, any version without a description, and a null or empty
 * stream, so later checks can rely on each Description being non-empty. VerifyDeviceComponents
 * walks the expected versions, looks each one up on the device by name, and compares numeric
 * versions or version descriptions. When an error list is passed, each mismatch is also logged
 * through AddLogEntry, which adds the device, the component names, the target file name and the
 * state to the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.CodePackage;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.FirmwareUpdate
{
    public class CodeLoadingPayload
    {
        private ICodeFile m_codeFile;

        private const string s_source = "CodeLoadingPayload";

        public CodeLoadingPayload(ICodeFile codeFile, Stream source, IEnumerable<ComponentVersion> componentVersions)
        {
            if (codeFile == null)
            {
                throw new ArgumentNullException("codeFile");
            }
            if (componentVersions == null)
            {
                throw new ArgumentNullException("componentVersions");
            }
            foreach (ComponentVersion version in componentVersions)
            {
                // Descriptions must be non-empty because the prefix check in
                // VerifyDeviceComponents indexes the box description at the package description's
                // length.
                if (string.IsNullOrEmpty(version.Description))
                {
                    throw new ArgumentNullException("componentVersions");
                }
            }
            // Reading Length requires a stream that can report its length; a zero-length stream is
            // rejected the same way as a null one.
            if ((source == null) || (source.Length <= 0L))
            {
                throw new ArgumentNullException("source");
            }
            m_codeFile = codeFile;
            Source = source;
            ComponentVersions = componentVersions;
        }

        public ICodeFile CodeFile
        {
            get { return m_codeFile; }
        }

        public Stream Source { get; private set; }

        public string Target
        {
            // Only the file name part of the code file's path is exposed, so a path ending in
            // "fw/app.bin" gives "app.bin".
            get { return Path.GetFileName(m_codeFile.Path); }
        }

        public string Section
        {
            // A null section reads as an empty string, so callers never receive null;
            // AncillaryDevice below follows the same rule.
            get { return m_codeFile.Section ?? string.Empty; }
        }

        public IEnumerable<ComponentVersion> ComponentVersions { get; private set; }

        public string AncillaryDevice
        {
            get { return m_codeFile.AncillaryDevice ?? string.Empty; }
        }

        public int Port
        {
            get { return m_codeFile.Port; }
        }

        public string ComponentNamesString
        {
            get
            {
                // Builds a bracketed, comma-separated list of component names for log lines: names
                // A and B give "[A, B]", and an empty list gives "[]".
                var builder = new StringBuilder("[");
                bool first = true;
                foreach (var version in this.ComponentVersions)
                {
                    if (first)
                    { 
                        first = false;
                        builder.Append(version.Name);
                    }
                    else
                    { 
                        builder.AppendFormat(CultureInfo.CurrentCulture, ", {0}", version.Name);
                    }
                }
                builder.Append("]");

                return builder.ToString();
            }
        }

        public bool IsLastPayload { get; set; }

        public bool SendEvenIfUpdatesFail { get; set; }

        /// <summary>
        /// Returns true only when every expected component is found on the device and its version
        /// matches. A null errors list gives a silent check; a non-null list collects one localized
        /// message per failure and then also requires state for the log text. The loop does not
        /// stop at the first failure, so every mismatch is reported.
        /// </summary>
        public bool VerifyDeviceComponents(IEnumerable<IFirmwareUpdateDeviceComponent> deviceComponents, string deviceName, string state, List<string> errors)
        {
            if (deviceComponents == null)
            {
                throw new ArgumentNullException("deviceComponents");
            }
            if (string.IsNullOrEmpty(deviceName))
            {
                throw new ArgumentNullException("deviceName");
            }
            if (errors != null)
            {
                if (string.IsNullOrEmpty(state))
                {
                    throw new ArgumentNullException("state", "If errors are being requested, state must be supplied");
                }
            }

            var generatingErrors = errors != null;
            bool isValid = true;
            foreach (var componentVersion in this.ComponentVersions)
            {
                // SingleOrDefault yields null when the device has no component of that name and
                // throws InvalidOperationException when the name appears more than once; names are
                // compared with case-sensitive string equality.
                var component = deviceComponents.SingleOrDefault(c => c.Name == componentVersion.Name);

                if (component != null)
                {
                    // A numeric version, when the device supplies one, takes precedence over any
                    // description and must equal the package version.
                    if (component.Version != null)
                    {
                        if (component.Version != componentVersion.Version)
                        {
                            if (generatingErrors)
                            {
                                AddLogEntry(generatingErrors, deviceName, state, "'{0}' version number mismatch (package {1}, box {2})",
                                    componentVersion.Name, componentVersion.Version, component.Version);

                                errors.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_FirmwareUpdateVersionMismatch,
                                    componentVersion.Name, componentVersion.Version, component.Version));
                            }
                            isValid = false;
                        }
                    }
                    else if (!string.IsNullOrEmpty(component.VersionDescription))
                    {
                        bool error = false;
                        // A package match pattern, when present, replaces the description
                        // comparison; Regex.IsMatch succeeds on a match anywhere in the box
                        // description unless the pattern is anchored.
                        if (!string.IsNullOrEmpty(componentVersion.MatchPattern))
                        {
                            error = !Regex.IsMatch(component.VersionDescription, componentVersion.MatchPattern);
                        }
                        else if (component.VersionDescription != componentVersion.Description)
                        {
                            // If the strings are different and the "box" version description merely
                            // extends the "package" version description, that's OK. Otherwise, it's an error.
                            if ((component.VersionDescription.Length <= componentVersion.Description.Length) ||
                                !component.VersionDescription.StartsWith(componentVersion.Description, StringComparison.OrdinalIgnoreCase) ||
                                !Char.IsWhiteSpace(component.VersionDescription[componentVersion.Description.Length]))
                            {
                                // Example: package "1.2" accepts box "1.2 build 7"
                                // (case-insensitive prefix followed by whitespace) but rejects
                                // "1.23" (next character is '3'), "1.1 build 7" (different prefix)
                                // and any box string no longer than "1.2".
                                error = true;
                            }
                        }

                        if (error)
                        {
                            if (generatingErrors)
                            {
                                AddLogEntry(generatingErrors, deviceName, state, "'{0}' version description mismatch (package '{1}', box '{2}')",
                                    componentVersion.Name, componentVersion.Description, component.VersionDescription);

                                errors.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_FirmwareUpdateVersionMismatch,
                                    componentVersion.Name, componentVersion.Description, component.VersionDescription));
                            }

                            isValid = false;
                        }
                    }
                    else
                    {
                        // The device reported neither a numeric version nor a description for this
                        // component.
                        if (generatingErrors)
                        {
                            AddLogEntry(generatingErrors, deviceName, state, "'{0}' version information not supplied by the box", componentVersion.Name);
                            errors.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_FirmwareUpdateMissingVersionInformation, componentVersion.Name));
                        }

                        isValid = false;
                    }
                }
                else
                {
                    // The expected component is absent from the device's list.
                    if (generatingErrors)
                    {
                        AddLogEntry(generatingErrors, deviceName, state, "'{0}' not found on box", componentVersion.Name);
                        errors.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_FirmwareUpdateUnrecognisedComponent, componentVersion.Name));
                    }

                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// The message is inserted into the context text as an argument, so its own {0}-style
        /// placeholders are not expanded here and reach Log.Add together with parameterValues.
        /// </summary>
        private void AddLogEntry(bool generatingErrors, string deviceName, string state, string message, params object[] parameterValues)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            var newMessage = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')",
                deviceName, message, this.ComponentNamesString, this.Target, state);

            // Severity is Critical when an error list is being filled and Info otherwise.
            Log.Add(generatingErrors ? Severity.Critical : Severity.Info, s_source, newMessage, parameterValues);
        }
    }
}
