/*
 * Serializes System.Version as a JSON object with separate Major, Minor, Build and Revision
 * integer properties, replacing the base converter's string form, and reads that object form back.
 * WriteJson skips components equal to -1, the value Version uses for an unset Build or Revision.
 * ReadJson rebuilds a two-, three- or four-part Version from the leading components present as
 * JSON integers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    public sealed class VersionConverter : Newtonsoft.Json.Converters.VersionConverter
    {
        #region Public Methods

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="JsonWriter"/> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (serializer == null)
            {
                throw new ArgumentNullException(nameof(serializer));
            }

            // A Version(1, 2) has Build and Revision of -1, so it is written as
            // {"Major":1,"Minor":2}.
            Version version = (Version)value;
            writer.WriteStartObject();

            SerializePropertyIfSet(version.Major, s_major, writer, serializer);
            SerializePropertyIfSet(version.Minor, s_minor, writer, serializer);
            SerializePropertyIfSet(version.Build, s_build, writer, serializer);
            SerializePropertyIfSet(version.Revision, s_revision, writer, serializer);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="JsonReader"/> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>The object value.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            Version version = null;
            if (reader.TokenType != JsonToken.Null)
            {
                JObject versionObject = JObject.Load(reader);

                int major, minor, build, revision;
                bool hasMajor = TryGetVersionComponent(versionObject, s_major, out major);
                bool hasMinor = TryGetVersionComponent(versionObject, s_minor, out minor);
                bool hasBuild = TryGetVersionComponent(versionObject, s_build, out build);
                bool hasRevision = TryGetVersionComponent(versionObject, s_revision, out revision);

                // Only a leading run of components is used. {"Major":1,"Minor":2,"Revision":5}
                // lacks Build, so it falls to the two-part case and Revision is dropped. Missing
                // Major or Minor throws, and a negative integer makes the Version constructor
                // throw ArgumentOutOfRangeException.
                if (hasMajor && hasMinor && hasBuild && hasRevision)
                {
                    version = new Version(major, minor, build, revision);
                }
                else if (hasMajor && hasMinor && hasBuild)
                {
                    version = new Version(major, minor, build);
                }
                else if (hasMajor && hasMinor)
                {
                    version = new Version(major, minor);
                }
                else
                {
                    throw new JsonException($"A {nameof(Version)} property must contain at least a {s_major} and {s_minor} component, or be null.");
                }
            }

            return version;
        }

        #endregion Public Methods

        #region Private Methods
        
        private static void SerializePropertyIfSet(int propertyValue, string propertyName, JsonWriter writer, JsonSerializer serializer)
        {
            // Components equal to the sentinel are left out entirely rather than written as -1.
            if (propertyValue != s_nullComponent)
            {
                writer.WritePropertyName(propertyName);
                serializer.Serialize(writer, propertyValue);
            }
        }

        /// <summary>
        /// A component counts only when the property exists and holds a JSON integer. A string such
        /// as "3" or a float such as 3.0 counts as absent and leaves component at -1.
        /// </summary>
        private static bool TryGetVersionComponent(JObject jsonObject, string propertyName, out int component)
        {
            bool success = false;
            component = s_nullComponent;
            JProperty jonProperty = jsonObject.Property(propertyName);
            if ((jonProperty != null) &&
                (jonProperty.Value != null) &&
                (jonProperty.Value.Type == JTokenType.Integer))
            {
                component = jonProperty.Value.ToObject<int>();
                success = true;
            }
            return success;
        }

        #region Private Statics

        #region Const Fields

        private const string s_major = "Major";
        private const string s_minor = "Minor";
        private const string s_build = "Build";
        private const string s_revision = "Revision";

        /// <summary>
        /// Shared sentinel for both directions: WriteJson skips it and TryGetVersionComponent
        /// reports it for absent components.
        /// </summary>
        private const int s_nullComponent = -1;

        #endregion Const Fields

        #endregion Private Statics

        #endregion Private Methods
    }
}
