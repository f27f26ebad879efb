using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// A tag color cache that is persisted and restored to and from disk.
    /// </summary>
    internal sealed class TagColorCache : ITagColorCache, IDisposable
    {

        #region Constants.

        /// <summary>
        /// The default color that is returned for unknown tags.
        /// </summary>
        private static readonly Color s_defaultColor = Colors.Gray;

        /// <summary>
        /// The persistence file version that is currently supported. The persistence scheme will change over time as 
        /// requirements evolve.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// The log source for messages from this class.
        /// </summary>
        private const string s_logSource = "TagColorCache";

        #endregion



        #region Fields.

        /// <summary>
        /// The same path is read once on construction and written on dispose.
        /// </summary>
        private readonly string m_persistenceFilePath;

        private readonly Dictionary<string, Color> m_tags = new Dictionary<string, Color>();

        #endregion



        #region Constructors.

        /// <summary>
        /// Construct the cache and load the persistence file that was previously saved.
        /// </summary>
        /// <param name="filePath">The path to the file that is used for persistence.</param>
        public TagColorCache(string filePath)
        {
            // A whitespace-only path is rejected as well, even though the exception type says
            // null.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            m_persistenceFilePath = filePath;
            if (File.Exists(m_persistenceFilePath))
            {
                try
                {
                    using (var stream = File.OpenRead(m_persistenceFilePath))
                    {
                        using (var reader = new BinaryReader(stream))
                        {
                            // If the file is empty there is nothing to load, otherwise try to read the data.
                            if (stream.Length > 0)
                            {
                                int version = reader.ReadInt32();
                                // Files with version 1 or lower are read with the current layout.
                                // A newer version is logged and ignored, and the cache starts
                                // empty.
                                if (version <= 1)
                                {
                                    int numberOfTags = reader.ReadInt32();
                                    for (int n = 0; n < numberOfTags; n++)
                                    {
                                        // All tags must have a color associated with them.
                                        string tag = reader.ReadString();
                                        Color color = reader.ReadColor();
                                        // The indexer is used, so a repeated tag in the file keeps
                                        // its last color rather than throwing.
                                        m_tags[tag] = color;
                                    }
                                }
                                else
                                {
                                    Log.Add(Severity.Warning, s_logSource, "Failed to load: Unknown persistence version '{0}'", version);
                                }
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    Log.Add(Severity.Warning, s_logSource, "IOException loading: {0}", e.Message);
                }
            }
            else
            {
                Log.Add(Severity.Detail, s_logSource, "'{0}' not found", m_persistenceFilePath);
            }
        }

        #endregion Constructors.



        #region Dispose.

        /// <summary>
        /// Implement <see cref="IDisposable"/> to cleanup and save what has been changed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Saving happens only here, so color changes persist only when the cache is disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Save();
            }
        }

        #endregion Dispose.



        #region Events.

        public event EventHandler<string> ColorChanged;

        #endregion Events.



        #region Methods.

        public void SetColor(string tag, Color color)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                throw new ArgumentNullException("tag");
            }

            // The old color is read first, so an unknown tag is compared against the default gray.
            // Setting an unknown tag to gray stores it but raises no event.
            var oldColor = GetColor(tag);
            m_tags[tag] = color;

            if (oldColor != color)
            {
                ColorChanged?.Invoke(this, tag);
            }
        }

        public Color GetColor(string tag)
        {
            Color color;
            if (!m_tags.TryGetValue(tag, out color))
            {
                color = s_defaultColor;
            }
            return color;
        }

        /// <summary>
        /// Removes any tags that are not in the given IEnumerable.
        /// </summary>
        /// <param name="tagsInUse">An enumerable that contains a unique list of all the tags in use.</param>
        public void CleanupExcept(IEnumerable<string> tagsInUse)
        {
            // ToArray copies the keys before removal, because a dictionary cannot be changed while
            // it is being enumerated.
            foreach (var tag in m_tags.Keys.Except(tagsInUse).ToArray())
            {
                m_tags.Remove(tag);
            }
        }

        private void Save()
        {
            Log.Add(Severity.Detail, s_logSource, "Saving '{0}'", m_persistenceFilePath);

            try
            {
                // File.Create truncates any existing file. The layout is version, count, then
                // string and color pairs, which must match the reader in the constructor.
                using (var stream = File.Create(m_persistenceFilePath))
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        // First write the persistence version in case the format changes in future releases.
                        writer.Write(s_currentVersion);

                        // Then store all the tags and associated colors.
                        writer.Write(m_tags.Count);
                        foreach (var tag in m_tags)
                        {
                            writer.Write(tag.Key);
                            writer.Write(tag.Value);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                Log.Add(Severity.Warning, s_logSource, "Failed to save '{0}': {1}", m_persistenceFilePath, e.Message);
            }
        }

        #endregion Methods.
    }
}
