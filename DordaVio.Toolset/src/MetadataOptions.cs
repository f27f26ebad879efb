using System;
using System.IO;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The user's metadata options, kept in a file. Customers' Toolsets update compatible
    /// metadata automatically unless told otherwise.
    /// </summary>
    public sealed class MetadataOptions : IMetadataOptions, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_logSource = "MetadataOptions";

        private readonly string m_filePath;
        private bool m_automaticallyUpdateMetadata;

        public MetadataOptions(string filePath, bool isCustomerToolset)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            m_filePath = filePath;
            m_automaticallyUpdateMetadata = isCustomerToolset;

            if (File.Exists(filePath))
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(filePath)))
                    {
                        if (reader.ReadInt32() <= s_currentVersion)
                        {
                            m_automaticallyUpdateMetadata = reader.ReadBoolean();
                        }
                    }
                }
                catch (IOException ex)
                {
                    Log.Add(s_logSource, ex);
                }
            }
        }

        public event EventHandler<bool> AutomaticallyUpdateMetadataChanged;

        public bool AutomaticallyUpdateMetadata
        {
            get { return m_automaticallyUpdateMetadata; }
            set
            {
                if (m_automaticallyUpdateMetadata != value)
                {
                    m_automaticallyUpdateMetadata = value;
                    Save();
                    AutomaticallyUpdateMetadataChanged?.Invoke(this, value);
                }
            }
        }

        public void Dispose()
        {
        }

        private void Save()
        {
            IOOperation.PerformWithRetries(() =>
            {
                using (var writer = new BinaryWriter(File.Create(m_filePath)))
                {
                    writer.Write(s_currentVersion);
                    writer.Write(m_automaticallyUpdateMetadata);
                }
                return true;
            });
        }
    }
}
