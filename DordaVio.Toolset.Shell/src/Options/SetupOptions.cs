namespace DordaVio.Toolset.Shell
{
    using System;

    /// <summary>
    /// The setup options of the user (reopening the setups of the last session, updating parameters on a device,
    /// saving at fixed intervals), kept in a file of the hidden store.
    /// </summary>
    public sealed class SetupOptions : ISetupOptions, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_source = nameof(SetupOptions);
        private static readonly TimeSpan s_defaultAutoSaveInterval = TimeSpan.FromMinutes(5);

        private readonly string m_filePath;
        private bool m_reopenSetups;
        private bool m_canUpdateParameters;
        private bool m_autoSaveAtFixedIntervals;
        private TimeSpan m_autoSaveInterval = s_defaultAutoSaveInterval;

        public SetupOptions(string filePath, bool isCustomerToolset)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            m_filePath = filePath;
            m_reopenSetups = true;
            m_canUpdateParameters = isCustomerToolset;
            OptionsFile.TryLoad(m_filePath, s_currentVersion, s_source, (reader, version) =>
            {
                m_reopenSetups = reader.ReadBoolean();
                m_canUpdateParameters = reader.ReadBoolean();
                m_autoSaveAtFixedIntervals = reader.ReadBoolean();
                m_autoSaveInterval = TimeSpan.FromTicks(reader.ReadInt64());
            }, out bool loadErrors);
            LoadErrors = loadErrors;
        }

        public event EventHandler<bool> ReopenSetupsChanged;

        public event EventHandler<bool> CanUpdateParametersChanged;

        public event EventHandler AutoSaveAtFixedIntervalsChanged;

        public event EventHandler AutoSaveIntervalChanged;

        /// <summary>
        /// Gets whether the file failed to load (the defaults are used).
        /// </summary>
        public bool LoadErrors { get; }

        public bool ReopenSetups
        {
            get { return m_reopenSetups; }
            set
            {
                if (m_reopenSetups != value)
                {
                    m_reopenSetups = value;
                    ReopenSetupsChanged?.Invoke(this, value);
                }
            }
        }

        public bool CanUpdateParameters
        {
            get { return m_canUpdateParameters; }
            set
            {
                if (m_canUpdateParameters != value)
                {
                    m_canUpdateParameters = value;
                    CanUpdateParametersChanged?.Invoke(this, value);
                }
            }
        }

        public bool AutoSaveAtFixedIntervals
        {
            get { return m_autoSaveAtFixedIntervals; }
            set
            {
                if (m_autoSaveAtFixedIntervals != value)
                {
                    m_autoSaveAtFixedIntervals = value;
                    AutoSaveAtFixedIntervalsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public TimeSpan AutoSaveInterval
        {
            get { return m_autoSaveInterval; }
            set
            {
                if (m_autoSaveInterval != value)
                {
                    m_autoSaveInterval = value;
                    AutoSaveIntervalChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void Save()
        {
            OptionsFile.Save(m_filePath, s_currentVersion, writer =>
            {
                writer.Write(m_reopenSetups);
                writer.Write(m_canUpdateParameters);
                writer.Write(m_autoSaveAtFixedIntervals);
                writer.Write(m_autoSaveInterval.Ticks);
            });
        }

        public void Dispose()
        {
        }
    }
}
