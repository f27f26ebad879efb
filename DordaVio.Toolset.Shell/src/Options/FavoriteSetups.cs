namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DordaVio.Toolset.Setups.Favorite;

    /// <summary>
    /// The setups the user marked as favourites, by setup name (names compare ignoring case, as file names do), kept
    /// in a file of the hidden store: read on construction, written on each change.
    /// </summary>
    public sealed class FavoriteSetups : IFavoriteSetups, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_source = nameof(FavoriteSetups);

        private readonly string m_filePath;
        private readonly HashSet<string> m_favorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FavoriteSetups(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            m_filePath = filePath;
            OptionsFile.TryLoad(m_filePath, s_currentVersion, s_source, (reader, version) =>
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    m_favorites.Add(reader.ReadString());
                }
            }, out _);
        }

        public void Add(string setupFileName)
        {
            if (!string.IsNullOrEmpty(setupFileName) && m_favorites.Add(setupFileName))
            {
                Save();
            }
        }

        public bool IsFavorite(string setupFileName)
        {
            return !string.IsNullOrEmpty(setupFileName) && m_favorites.Contains(setupFileName);
        }

        public void Remove(string setupFileName)
        {
            if (!string.IsNullOrEmpty(setupFileName) && m_favorites.Remove(setupFileName))
            {
                Save();
            }
        }

        public void Dispose()
        {
        }

        private void Save()
        {
            var favorites = m_favorites.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            OptionsFile.Save(m_filePath, s_currentVersion, writer =>
            {
                writer.Write(favorites.Count);
                favorites.ForEach(writer.Write);
            });
        }
    }
}
