using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Describes the properties that can exist in a dynamic file path. See <see cref="OutingInformation"/>
    /// </summary>
    [System.Windows.Markup.ContentProperty("Properties")]
    public class OutingProperties
    {
        /// <summary>
        /// The character which replaces invalid file and folder path chars in any file or folder names.
        /// </summary>
        private const char s_replacementPathChar = '_';

        /// <summary>
        /// The file extension for pds files
        /// </summary>
        private const string s_pdsFileExtensionNoDot = "pds";

        /// <summary>
        /// The file extension for pds files.
        /// </summary>
        private const string s_pdsFileExtensionDot = ".pds";

        /// <summary>
        /// Substituted whenever a token is unknown, has no value, or converts to null or an empty
        /// string, so no path segment is ever left empty.
        /// </summary>
        private const string s_emptyFieldPlaceholder = "Unknown";

        /// <summary>
        /// The source to use when logging.
        /// </summary>
        private const string s_source = nameof(OutingProperties);

        /// <summary>
        /// The length of a drive segment in characters
        /// </summary>
        private const int s_driveSegmentLength = 2;

        /// <summary>
        /// The character which marks the start of a token
        /// </summary>
        private const char s_startTagChar = '<';

        /// <summary>
        /// The character which marks the end of a token
        /// </summary>
        private const char s_endTagChar = '>';

        /// <summary>
        /// As per MS Offical Documentation: https://docs.microsoft.com/en-us/windows/win32/fileio/naming-a-file
        /// Path strings are limited to 260 bytes.
        /// </summary>
        private const int s_maxFilePathSize = 260;

        /// <summary>
        /// Max size for a Directory Path
        /// </summary>
        private const int s_maxDirectorySize = 248;

        /// <summary>
        /// The regular expression that is used to determine whether a string is a token
        /// </summary>
        private static readonly Regex s_regex = new Regex(@"\<([^\>]+)\>");

        /// <summary>
        /// Characters that cannot be used in a filename. This subset of <see cref="Path.GetInvalidFileNameChars"/>
        /// with the directory seperator removed.
        /// </summary>
        private static readonly IEnumerable<char> s_pathCharsToReplace =
            Path.GetInvalidFileNameChars().Where(
                c => c != Path.DirectorySeparatorChar);

        /// <summary>
        /// Directory and equipment names cannot contain any of these characters.
        /// </summary>
        private static readonly char[] s_invalidFolderAndFileNameCharacters = new[]
        {
            '*',
            '/',
            ':',
        };

        /// <summary>
        /// Path characters which are not allowed
        /// </summary>
        private static readonly char[] s_invalidPathChars = Path.GetInvalidPathChars();

        /// <summary>
        /// Invalid Characters in any file path
        /// </summary>
        private static readonly char[] s_invalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// The result to return from <see cref="ValidateRelativePath(string)"/> when everything is ok.
        /// </summary>
        private static readonly ValidationResult s_resultSuccess = new ValidationResult(true, null);

        /// <summary>
        /// Initializes a new instance of the <see cref="OutingProperties"/> class.
        /// </summary>
        public OutingProperties()
        {
            // Collections are created before the single-instance check, so a second construction
            // still fails even though these assignments already ran on it.
            Properties = new Collection<OutingProperty>();
            RelativeOffloadPathSuggestions = new Collection<string>();

            // The first instance created becomes the global one used by the static methods; any
            // later construction throws, so this type must only be declared once (for example in a
            // resource dictionary).
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                throw new InvalidOperationException("This type is single instance.");
            }
        }

        /// <summary>
        /// Gets the current instance
        /// </summary>
        /// <value>The instance.</value>
        public static OutingProperties Instance { get; private set; }

        /// <summary>
        /// Holds suggested relative path templates; nothing in this class reads it.
        /// </summary>
        public Collection<string> RelativeOffloadPathSuggestions { get; set; }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        public Collection<OutingProperty> Properties { get; private set; }

        /// <summary>
        /// Gets the path to long warning message, used to inform the user that the path is too long.
        /// </summary>
        public static string PathToLongWarningMessage => string.Format(CultureInfo.InvariantCulture, OffloadResources.ValidationError_CombinedPathToLong, s_maxFilePathSize);

        /// <summary>
        /// Expands the file path
        /// </summary>
        /// <param name="relativePath">The relative path which may contain dynamic portions</param>
        /// <param name="outingInformation">The outing information.</param>
        /// <returns>The path after any dynamic portions have been replaced</returns>
        public static string ExpandPath(
            string relativePath,
            OutingInformation outingInformation)
        {
            // Requires that an instance has been constructed; with none, Instance is null and this
            // throws on the first token match.
            var properties = Instance;
            // Every <...> span is replaced; unknown tokens become the placeholder rather than
            // failing. Example: "<Date>\run" with a Date token mapped to a date property gives
            // that date's converted text followed by "\run".
            var expandedPath =
                s_regex.Replace(
                    relativePath,
                    match => TokenReplace(properties.Properties, match, outingInformation));
            // Directory separators are kept so the template's folder structure
            // survives; other characters invalid in a file name, including ones from token values,
            // become '_'.
            foreach (var c in s_pathCharsToReplace)
            {
                expandedPath = expandedPath.Replace(c, s_replacementPathChar);
            }

            // Checked after expansion because tokens may expand to text that leaves the final
            // segment empty, for example a template ending in a backslash.
            if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(expandedPath)))
            {
                throw new InvalidOperationException("The relative path does not specify a filename");
            }

            // The comparison ignores case, so "Run.PDS" is left as is, while "Run" becomes
            // "Run.pds" and "Run.txt" becomes "Run.txt.pds".
            if (!expandedPath.EndsWith(s_pdsFileExtensionDot, StringComparison.OrdinalIgnoreCase))
            {
                expandedPath = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}.{1}",
                    expandedPath,
                    s_pdsFileExtensionNoDot);
            }

            return expandedPath;
        }

        /// <summary>
        /// Validates that the supplied root path does not contain any invalid chars, or is excessively long
        /// </summary>
        /// <param name="rootOffloadPath">The root offload path.</param>
        /// <returns>Success if this path is valid, or a failed result if not.</returns>
        public static ValidationResult ValidateRootPath(string rootOffloadPath)
        {
            var result = ValidationResult.ValidResult;
            if (!string.IsNullOrEmpty(rootOffloadPath))
            {
                // LastIndexOfAny reports the rightmost invalid character, so only that one is
                // named in the message.
                var index = rootOffloadPath.LastIndexOfAny(Path.GetInvalidPathChars());
                if (index != -1)
                {
                    result = new ValidationResult(
                        false,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            OffloadResources.RootOffloadPath_InvalidCharacter,
                            rootOffloadPath[index]));
                }
                else if (rootOffloadPath.Length >= s_maxDirectorySize)
                {
                    result = new ValidationResult(
                        false,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            OffloadResources.RootOffloadPath_PathToLong,
                            s_maxDirectorySize));
                }
                else
                {
                    // Path.IsPathRooted can throw ArgumentException on .NET Framework for some
                    // inputs; this is reported as an invalid path instead of propagating.
                    try
                    {
                        if (!Path.IsPathRooted(rootOffloadPath))
                        {
                            result = new ValidationResult(
                                false,
                                OffloadResources.RootOffloadPath_MustNotBeRelative);
                        }
                        else
                        {
                            // Any rooted path that does not start with a backslash is treated as a
                            // drive path such as "C:\data", whose first two characters ("C:") are
                            // skipped so the volume colon is not flagged.
                            var isDrive = !rootOffloadPath.StartsWith("\\", StringComparison.OrdinalIgnoreCase);
                            var rootPathToCheck = isDrive ? rootOffloadPath.Substring(s_driveSegmentLength) : rootOffloadPath;
                            var invalidFileNameOrEquipment =
                                rootPathToCheck.LastIndexOfAny(s_invalidFolderAndFileNameCharacters);
                            if (invalidFileNameOrEquipment != -1)
                            {
                                if (isDrive)
                                {
                                    // Maps the index found in the shortened string back to the
                                    // full path. Example: "C:\a*b" searches "\a*b", finds '*' at
                                    // 2, and reports index 4.
                                    invalidFileNameOrEquipment += s_driveSegmentLength;
                                }

                                result =
                                    new ValidationResult(
                                        false,
                                        string.Format(
                                            CultureInfo.CurrentCulture,
                                            OffloadResources.RootOffloadPath_InvalidCharacter,
                                            rootOffloadPath[invalidFileNameOrEquipment]));
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        result = new ValidationResult(false, OffloadResources.RootOffloadPath_InvalidPath);
                    }
                }
            }
            else
            {
                result = new ValidationResult(false, OffloadResources.RootOffloadPath_NullOrEmpty);
            }

            return result;
        }

        /// <summary>
        /// Validates the relative path has no issues.
        /// </summary>
        /// <param name="relativePath">The relative path.</param>
        /// <returns>Success if there are no issues, or a failed validation result if there are.</returns>
        public static ValidationResult ValidateRelativePath(string relativePath)
        {
            // Reference equality with this shared instance is used below to tell whether any
            // earlier check has failed.
            var result = s_resultSuccess;
            if (!string.IsNullOrEmpty(relativePath))
            {
                var currentTag = string.Empty;
                var tagActive = false;
                for (var i = 0; i < relativePath.Length; i++)
                {
                    var c = relativePath[i];
                    if (c == s_endTagChar)
                    {
                        if (tagActive)
                        {
                            // Token names are compared ignoring case, the same way TokenReplace
                            // matches them, so any token that passes here will be found on
                            // expansion.
                            if (Instance.Properties.Count(x => string.Equals(currentTag, x.Token, StringComparison.CurrentCultureIgnoreCase)) == 0)
                            {
                                result = new ValidationResult(
                                    false,
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        OffloadResources.ValidationError_InvalidToken,
                                        currentTag));
                                // Stops at the first error so that error's message is the one
                                // returned.
                                break;
                            }

                            tagActive = false;
                        }
                        else
                        {
                            result =
                                new ValidationResult(
                                    false,
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        OffloadResources.ValidationError_StartingCharacterMissing,
                                        i,
                                        s_startTagChar));
                            break;
                        }
                    }
                    else if (c == s_startTagChar)
                    {
                        // Tokens cannot nest: a second '<' before '>' is reported as a missing
                        // closing character at that position.
                        if (!tagActive)
                        {
                            tagActive = true;
                            currentTag = string.Empty;
                        }
                        else
                        {
                            result =
                                new ValidationResult(
                                    false,
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        OffloadResources.ValidationError_ClosingCharacterMissing,
                                        i,
                                        s_endTagChar));
                            break;
                        }
                    }
                    else if (!tagActive)
                    {
                        // not an end tag and not active
                        if (c == ':')
                        {
                            result = new ValidationResult(
                                false,
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    OffloadResources.ValidationError_InvalidPathNameCharacter,
                                    c));
                            break;
                        }

                        for (var j = 0; j < s_invalidPathChars.Length; j++)
                        {
                            if (c == s_invalidPathChars[j])
                            {
                                result = new ValidationResult(
                                    false,
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        OffloadResources.ValidationError_InvalidPathNameCharacter,
                                        c));
                                // This break only leaves the inner loop; the outer scan carries on
                                // and a later error can overwrite this result.
                                break;
                            }
                        }
                    }
                    else if (tagActive)
                    {
                        // Characters inside a token are not checked for path validity here, since
                        // they will be replaced by token values.
                        currentTag += c.ToString();
                    }
                }

                // A '<' with no matching '>' before the end of the string.
                if (tagActive && result == s_resultSuccess)
                {
                    result = new ValidationResult(
                        false,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            OffloadResources.ValidationError_FinalCharacterMissing,
                            s_endTagChar));
                }

                // The structural checks must pass before the decoded path is checked, because
                // decoding relies on well-formed tokens.
                if (result == s_resultSuccess)
                {
                    CheckDecodedPath(ref result, relativePath);
                }
            }
            else
            {
                result = new ValidationResult(false, OffloadResources.NoRelativePathSpecifiedError);
            }

            return result;
        }

        /// <summary>
        /// Replaces a token with any replacement value and warns if there is no replacement value.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <param name="match">The match.</param>
        /// <param name="outingInformation">The outing information.</param>
        /// <returns>The replacement string</returns>
        private static string TokenReplace(
            IList<OutingProperty> properties,
            Match match,
            OutingInformation outingInformation)
        {
            // Group 1 is the token name between the angle brackets.
            var token = match.Groups[1].Value;
            var convertedValue = s_emptyFieldPlaceholder;
            var matchingProperties =
                properties.Where(definition => string.Equals(definition.Token, token, StringComparison.CurrentCultureIgnoreCase));
            if (matchingProperties.Any())
            {
                var first = matchingProperties.First();
                // first.Property must name a public property of OutingInformation; otherwise
                // propertyInfo is null and the next access throws.
                var propertyInfo = typeof(OutingInformation).GetProperty(first.Property);
                object outingInformationValue;
                // With no outing, as when previewing a template, date properties use the current
                // time and other properties use the token's example value.
                if (outingInformation != null)
                {
                    outingInformationValue = propertyInfo.GetValue(outingInformation, null);
                }
                else if (propertyInfo.PropertyType == typeof(DateTime))
                {
                    outingInformationValue = DateTime.Now;
                }
                else
                {
                    outingInformationValue = first.ExampleValue;
                }

                if (outingInformationValue != null)
                {
                    // Defaults to ToStringConverter from the OutingProperty constructor; a null
                    // converter falls back to ToString.
                    if (first.Converter != null)
                    {
                        convertedValue = (string)first.Converter.Convert(
                            outingInformationValue,
                            typeof(string),
                            first.ConverterParameter,
                            CultureInfo.CurrentCulture);
                    }
                    else
                    {
                        convertedValue = outingInformationValue.ToString();
                    }
                }
            }
            else
            {
                Diagnostics.Log.Add(
                    Diagnostics.Severity.Warning,
                    s_source,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "'{0}' is not a recognised token, using {1} instead.",
                        token,
                        convertedValue));
            }

            // Catches a converter or ToString returning null or empty, so a token never collapses
            // to nothing.
            if (string.IsNullOrEmpty(convertedValue))
            {
                convertedValue = s_emptyFieldPlaceholder;
            }

            return convertedValue;
        }

        /// <summary>
        /// Validates the decoded path, by removing all the tokens from the path and checking if the path is rooted and no-empty.
        /// </summary>
        /// <param name="result">the original validation result.</param>
        /// <param name="relativePath">The relative path.</param>
        private static void CheckDecodedPath(ref ValidationResult result, string relativePath)
        {
            try
            {
                // Tokens are replaced with a plain placeholder word so the remaining template can
                // be checked as an ordinary path, without tokens being taken as invalid
                // characters.
                var decodedPath = s_regex.Replace(relativePath, "apple");
                if (!Path.IsPathRooted(decodedPath))
                {
                    var filename = Path.GetFileNameWithoutExtension(decodedPath);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        // Two or more backslashes in a row would create an empty folder name, or a
                        // UNC-style prefix at the start.
                        if (Regex.Match(decodedPath, @"\\{2,}").Success)
                        {
                            result = new ValidationResult(
                                false,
                                OffloadResources.ValidationError_ConsecutiveBackslashes);
                        }
                        else
                        {
                            // Only the final file name segment is checked here; folder segments
                            // were already checked against invalid path characters.
                            var invalidFileNameIndex =
                                filename.LastIndexOfAny(s_invalidFileNameChars);
                            if (invalidFileNameIndex != -1)
                            {
                                result = new ValidationResult(
                                    false,
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        OffloadResources.ValidationError_InvalidFileNameCharacter,
                                        filename[invalidFileNameIndex]));
                            }
                        }
                    }
                    else
                    {
                        result = new ValidationResult(
                            false,
                            OffloadResources.ValidationError_NoRelativePathFileName);
                    }
                }
                else
                {
                    result = new ValidationResult(
                        false,
                        OffloadResources.ValidationError_RelativePathIsFullPath);
                }
            }
            catch (ArgumentException)
            {
                result = new ValidationResult(false, OffloadResources.ValidationError_InvalidPath);
            }
        }

        /// <summary>
        /// Checks whether a path is too long to be used for offloading
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the path is acceptable</returns>
        public static bool ValidPathLength(string path)
        {
            // A null path gives a null comparison result, which converts to false, so null is
            // never a valid length. The limit is strict: 260 characters fails.
            return path?.Length < s_maxFilePathSize;
        }
    }
}
