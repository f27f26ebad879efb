namespace DordaVio.Toolset.Shell
{
    using System;

    /// <summary>
    /// The connection options of the user (whether the PC and device clocks are kept in step), kept in a file of the
    /// hidden store.
    /// </summary>
    public sealed class ConnectionOptions : IConnectionOptions, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_source = nameof(ConnectionOptions);

        private readonly string m_filePath;

        public ConnectionOptions(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            m_filePath = filePath;
            SynchronizePCAndDeviceClocks = true;
            OptionsFile.TryLoad(m_filePath, s_currentVersion, s_source, (reader, version) =>
            {
                SynchronizePCAndDeviceClocks = reader.ReadBoolean();
            }, out bool loadErrors);
            LoadErrors = loadErrors;
        }

        /// <summary>
        /// Gets whether the file failed to load (the defaults are used).
        /// </summary>
        public bool LoadErrors { get; }

        public bool SynchronizePCAndDeviceClocks { get; set; }

        public void Save()
        {
            OptionsFile.Save(m_filePath, s_currentVersion, writer => writer.Write(SynchronizePCAndDeviceClocks));
        }

        public void Dispose()
        {
        }
    }
}
