using System;
using System.IO;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// Telemetry user options
    /// </summary>
    public sealed class TelemetryOptions : IDisposable
    {
        #region [ Members ]

        // Constants
        private const int s_defaultToolsetClientsPort = 51413;
        private const int s_defaultDataAnalysisClientsPort = 51414;
        private const int s_currentVersion = 5;
        private const string s_logSource = nameof(TelemetryOptions);
        private static readonly TimeSpan s_minLoggingUpdateInterval = TimeSpan.FromSeconds(20.0D);
        private static readonly TimeSpan s_maxLoggingUpdateInterval = TimeSpan.FromMinutes(15.0D);

        // Fields
        private readonly string m_persistenceFilePath;
        private LoggingMode m_loggingMode;
        private TimeSpan m_loggingUpdateInterval;
        private bool m_isTelemetryServer;
        private int m_toolsetClientsPort;
        private int m_dataAnalysisClientsPort;
        private bool m_newOutingOnOutingNumberChange;
        private bool m_isConnectedPCTelemetryEnabled = true;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Telemetry options constructor
        /// </summary>
        /// <param name="filePath">Source file path</param>
        /// <param name="isCustomerToolset">true if toolset distribution is for customer</param>
        public TelemetryOptions(string filePath, bool isCustomerToolset)
        {
            // An empty path is rejected the same way as null.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            bool loadedSuccessfully = false;

            m_persistenceFilePath = filePath;
            Sources = new SourceCollection();

            // If a file to load exists, attempt to open it for reading
            if (File.Exists(m_persistenceFilePath))
            {
                Log.Add(Severity.Debug, s_logSource, "Loading '{0}'", m_persistenceFilePath);

                try
                {
                    using (FileStream fileStream = File.OpenRead(m_persistenceFilePath))
                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        int version = reader.ReadInt32();

                        // Fields were appended one per version, so each nested check reads only
                        // what that version wrote, in the order Save writes them. A newer version
                        // must add its field in the innermost branch and at the end of Save.
                        // Versions above s_currentVersion are rejected rather than read.
                        if (version <= s_currentVersion)
                        {
                            // Loaded values go through the property setters so a stored interval
                            // is clamped; a stored 10 seconds loads as 20 seconds. The change
                            // events fire here, but no handler can be attached before the
                            // constructor returns.
                            LoggingMode = reader.ReadEnum<LoggingMode>();
                            LoggingUpdateInterval = reader.ReadTimeSpan();
                            Sources = new SourceCollection(reader);

                            if (version > 1)
                            {
                                IsTelemetryServer = reader.ReadBoolean();
                                ToolsetClientsPort = reader.ReadInt32();

                                if (version > 2)
                                {
                                    DataAnalysisClientsPort = reader.ReadInt32();

                                    if (version > 3)
                                    {
                                        NewOutingOnOutingNumberChange = reader.ReadBoolean();

                                        // Files below version 5 leave
                                        // IsConnectedPCTelemetryEnabled at its field initializer
                                        // of true, whatever isCustomerToolset says. Only the
                                        // default block applies the customer rule.
                                        if (version > 4)
                                        {
                                            IsConnectedPCTelemetryEnabled = reader.ReadBoolean();
                                        }
                                    }
                                }
                                else
                                {
                                    // Version 2 files hold no data analysis port, so it gets its
                                    // default.
                                    DataAnalysisClientsPort = s_defaultDataAnalysisClientsPort;
                                }
                            }
                            else
                            {
                                // Set default port numbers
                                ToolsetClientsPort = s_defaultToolsetClientsPort;
                                DataAnalysisClientsPort = s_defaultDataAnalysisClientsPort;
                            }

                            Log.Add(Severity.Debug, s_logSource, "Loaded '{0}'", m_persistenceFilePath);
                            // This is set only after every field for the file's version has been
                            // read. Any earlier exit leaves it false, so defaults apply.
                            loadedSuccessfully = true;
                        }
                        else
                        {
                            // An unknown version is reported through LoadErrors, and the default
                            // block below then applies.
                            LoadErrors = true;
                            Log.Add(Severity.Error, s_logSource, "Failed to load: Unknown persistence version '{0}'", version);
                        }
                    }

                }
                catch (IOException ex)
                {
                    LoadErrors = true;
                    Log.Add(Severity.Error, s_logSource, "IOException loading: " + ex.Message);
                }
            }
            else
            {
                Log.Add(Severity.Debug, s_logSource, "'{0}' not found", m_persistenceFilePath);
            }

            // This runs when the file is missing, its version is unknown or an IOException
            // interrupted the read. A truncated file ends in EndOfStreamException, which is an
            // IOException and lands here. IsTelemetryServer and NewOutingOnOutingNumberChange are
            // not reset, so values read before a failure remain.
            if (!loadedSuccessfully)
            {
                // Set default options
                LoggingMode = LoggingMode.None;
                // The default of 5 minutes lies inside the 20 second to 15 minute range, so the
                // setter keeps it as is.
                LoggingUpdateInterval = TimeSpan.FromMinutes(5.0D);
                // This discards any collection built from a partly read file.
                Sources = new SourceCollection();

                // Set default port numbers
                ToolsetClientsPort = s_defaultToolsetClientsPort;
                DataAnalysisClientsPort = s_defaultDataAnalysisClientsPort;

                // Connected PC telemetry is not enabled by default for Customer Toolset distributions
                IsConnectedPCTelemetryEnabled = !isCustomerToolset;
            }
        }

        /// <summary>
        /// Releases the unmanaged resources before the telemetry user options object is reclaimed by <see cref="GC"/>.
        /// </summary>
        ~TelemetryOptions()
        {
            Dispose(false);
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Releases all the resources used by the telemetry user options object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TelemetryOptions"/> object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose saves; the finalizer path writes nothing. Each Dispose call
            // saves again.
            if (disposing)
            {
                Save();
            }
        }

        /// <summary>
        /// Save user options to disk.
        /// </summary>
        public void Save()
        {
            Log.Add(Severity.Debug, s_logSource, "Saving '{0}'", m_persistenceFilePath);

            try
            {
                // File.Create truncates the existing file first. An IOException partway through
                // can therefore leave a short file, which the next load reads as failed and
                // replaces with defaults.
                using (FileStream fileStream = File.Create(m_persistenceFilePath))
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    // The write order must mirror the constructor's read order exactly. The
                    // version written is always s_currentVersion, with every field present.
                    writer.Write(s_currentVersion);

                    writer.Write(LoggingMode);
                    writer.Write(LoggingUpdateInterval);
                    Sources.Persist(writer);

                    writer.Write(IsTelemetryServer);
                    writer.Write(ToolsetClientsPort);
                    writer.Write(DataAnalysisClientsPort);
                    writer.Write(NewOutingOnOutingNumberChange);
                    writer.Write(IsConnectedPCTelemetryEnabled);
                }

                Log.Add(Severity.Debug, s_logSource, "Saved '{0}'", m_persistenceFilePath);
            }
            catch (IOException ex)
            {
                // Save failures are only logged and never rethrown. Callers cannot tell from the
                // return whether the file was written.
                Log.Add(Severity.Error, s_logSource, "Failed to save '{0}': {1}", m_persistenceFilePath, ex.Message);
            }
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets flag indicating if load errors have occurred
        /// </summary>
        public bool LoadErrors { get; private set; }

        /// <summary>
        /// Gets or sets toolset telemetry logging mode.
        /// </summary>
        public LoggingMode LoggingMode
        {
            get => m_loggingMode;
            set
            {
                // Repeated sets of the same value raise no event. The same pattern holds in every
                // setter below.
                if (m_loggingMode == value)
                    return;

                m_loggingMode = value;

                OnLoggingModeChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="LoggingMode"/> has changed.
        /// </summary>
        public event EventHandler LoggingModeChanged;
        private void OnLoggingModeChanged(EventArgs args)
        {
            LoggingModeChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets or sets toolset telemetry logging update interval.
        /// </summary>
        public TimeSpan LoggingUpdateInterval
        {
            get => m_loggingUpdateInterval;
            set
            {
                // The value is clamped before the equality check, so setting 1 hour while already
                // at 15 minutes raises no event. Values below 20 seconds become 20 seconds.
                if (value < s_minLoggingUpdateInterval)
                    value = s_minLoggingUpdateInterval;
                else if (value > s_maxLoggingUpdateInterval)
                    value = s_maxLoggingUpdateInterval;

                if (m_loggingUpdateInterval == value)
                    return;

                m_loggingUpdateInterval = value;

                OnLoggingUpdateIntervalChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets minumum value for <see cref="LoggingUpdateInterval"/>.
        /// </summary>
        public static TimeSpan MinimumLoggingUpdateInterval => s_minLoggingUpdateInterval;

        /// <summary>
        /// Gets maximum value for <see cref="LoggingUpdateInterval"/>.
        /// </summary>
        public static TimeSpan MaximumLoggingUpdateInterval => s_maxLoggingUpdateInterval;

        /// <summary>
        /// Event that will be raised when <see cref="LoggingUpdateInterval"/> has changed.
        /// </summary>
        public event EventHandler LoggingUpdateIntervalChanged;
        private void OnLoggingUpdateIntervalChanged(EventArgs args)
        {
            LoggingUpdateIntervalChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets source collection.
        /// </summary>
        public SourceCollection Sources { get; private set; }

        /// <summary>
        /// Gets or sets toolset telemetry server operation state.
        /// </summary>
        public bool IsTelemetryServer
        {
            get => m_isTelemetryServer;
            set
            {
                if (m_isTelemetryServer == value)
                    return;

                m_isTelemetryServer = value;

                OnIsTelemetryServerChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="IsTelemetryServer"/> has changed.
        /// </summary>
        public event EventHandler IsTelemetryServerChanged;
        private void OnIsTelemetryServerChanged(EventArgs args)
        {
            IsTelemetryServerChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets or sets toolset telemetry server's TCP port for toolset client connections.
        /// </summary>
        public int ToolsetClientsPort
        {
            get => m_toolsetClientsPort;
            set
            {
                // Port values are stored without a range check.
                if (m_toolsetClientsPort == value)
                    return;

                m_toolsetClientsPort = value;

                OnToolsetClientsPortChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="ToolsetClientsPort"/> has changed.
        /// </summary>
        public event EventHandler ToolsetClientsPortChanged;
        private void OnToolsetClientsPortChanged(EventArgs args)
        {
            ToolsetClientsPortChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets default telemetry server's TCP port for toolset client connections.
        /// </summary>
        public static int DefaultToolsetClientsPort => s_defaultToolsetClientsPort;

        /// <summary>
        /// Gets or sets toolset telemetry server's TCP port for data analysis client connections.
        /// </summary>
        public int DataAnalysisClientsPort
        {
            get => m_dataAnalysisClientsPort;
            set
            {
                if (m_dataAnalysisClientsPort == value)
                    return;

                m_dataAnalysisClientsPort = value;

                OnDataAnalysisClientsPortChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="DataAnalysisClientsPort"/> has changed.
        /// </summary>
        public event EventHandler DataAnalysisClientsPortChanged;
        private void OnDataAnalysisClientsPortChanged(EventArgs args)
        {
            DataAnalysisClientsPortChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets default telemetry server's TCP port for data analysis client connections.
        /// </summary>
        public static int DefaultDataAnalysisClientsPort => s_defaultDataAnalysisClientsPort;

        /// <summary>
        /// Gets or sets flag that determines if a new outing should be started when outing number changes.
        /// </summary>
        public bool NewOutingOnOutingNumberChange
        {
            get => m_newOutingOnOutingNumberChange;
            set
            {
                if (m_newOutingOnOutingNumberChange == value)
                    return;

                m_newOutingOnOutingNumberChange = value;

                OnNewOutingOnOutingNumberChangeChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="NewOutingOnOutingNumberChange"/> has changed.
        /// </summary>
        public event EventHandler NewOutingOnOutingNumberChangeChanged;
        private void OnNewOutingOnOutingNumberChangeChanged(EventArgs args)
        {
            NewOutingOnOutingNumberChangeChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets or sets flag that determines if connected PC telemetry is enabled.
        /// </summary>
        public bool IsConnectedPCTelemetryEnabled
        {
            get => m_isConnectedPCTelemetryEnabled;
            set
            {
                if (m_isConnectedPCTelemetryEnabled == value)
                    return;

                m_isConnectedPCTelemetryEnabled = value;

                OnIsConnectedPCTelemetryEnabledChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event that will be raised when <see cref="IsConnectedPCTelemetryEnabled"/> has changed.
        /// </summary>
        public event EventHandler IsConnectedPCTelemetryEnabledChanged;
        private void OnIsConnectedPCTelemetryEnabledChanged(EventArgs args)
        {
            IsConnectedPCTelemetryEnabledChanged?.Invoke(this, args);
        }

        #endregion
    }
}
