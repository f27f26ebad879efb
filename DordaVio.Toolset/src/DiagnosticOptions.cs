using System;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The diagnostic options of the user (the diagnostic resources and debug channels shown in setups, the test
    /// compilation button), kept in a file: read on construction, written by <see cref="Save"/>. Metadata
    /// application domains read them through remoting, so the object is marshalled by reference.
    /// </summary>
    public sealed class DiagnosticOptions : MarshalByRefObject, IDiagnosticOptions, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_logSource = nameof(DiagnosticOptions);

        private readonly string m_filePath;
        private bool m_showDiagnosticResources;
        private bool m_showDebugChannels;
        private bool m_showTestCompilationButton;

        public DiagnosticOptions(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            m_filePath = filePath;
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(filePath)))
                    {
                        int version = reader.ReadInt32();
                        if (version >= 1 && version <= s_currentVersion)
                        {
                            m_showDiagnosticResources = reader.ReadBoolean();
                            m_showDebugChannels = reader.ReadBoolean();
                            m_showTestCompilationButton = reader.ReadBoolean();
                        }
                        else
                        {
                            LoadErrors = true;
                            Log.Add(Severity.Error, s_logSource, "Failed to load: unknown persistence version {0}", version);
                        }
                    }
                }
                catch (IOException ex)
                {
                    LoadErrors = true;
                    Log.Add(s_logSource, ex);
                }
            }
        }

        public event EventHandler ShowDiagnosticResourcesChanged;

        public event EventHandler ShowDebugChannelsChanged;

        public event EventHandler ShowTestCompilationButtonChanged;

        /// <summary>
        /// Gets whether the file failed to load (the defaults are used).
        /// </summary>
        public bool LoadErrors { get; }

        public bool ShowDiagnosticResources
        {
            get { return m_showDiagnosticResources; }
            set
            {
                if (m_showDiagnosticResources != value)
                {
                    m_showDiagnosticResources = value;
                    ShowDiagnosticResourcesChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool ShowDebugChannels
        {
            get { return m_showDebugChannels; }
            set
            {
                if (m_showDebugChannels != value)
                {
                    m_showDebugChannels = value;
                    ShowDebugChannelsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool ShowTestCompilationButton
        {
            get { return m_showTestCompilationButton; }
            set
            {
                if (m_showTestCompilationButton != value)
                {
                    m_showTestCompilationButton = value;
                    ShowTestCompilationButtonChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void Save()
        {
            IOOperation.PerformWithRetries(() =>
            {
                using (var writer = new BinaryWriter(File.Create(m_filePath)))
                {
                    writer.Write(s_currentVersion);
                    writer.Write(m_showDiagnosticResources);
                    writer.Write(m_showDebugChannels);
                    writer.Write(m_showTestCompilationButton);
                }
                return true;
            });
        }

        public ILease GetLifetimeServiceAsILease()
        {
            return (ILease)GetLifetimeService();
        }

        public void Dispose()
        {
        }
    }
}
