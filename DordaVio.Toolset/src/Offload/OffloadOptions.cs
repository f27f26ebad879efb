using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// The user's offload options: where outings are written (a root folder and a relative path of
    /// outing property tokens), the current location and session, the names and locations used
    /// before, and how outings are offloaded and shown. The options are kept in a file.
    /// </summary>
    public sealed class OffloadOptions : IDisposable
    {
        #region [ Members ]

        private const int s_currentVersion = 1;
        private const string s_logSource = nameof(OffloadOptions);
        private const string s_defaultRelativeOffloadPath = "<Location>\\<Id>";
        private const string s_defaultRootFolderName = "Outings";
        private const string s_rawDataSetsFolderName = "Raw Data Sets";
        private const int s_defaultShortOutingThresholdSeconds = 30;

        private readonly string m_persistenceFilePath;
        private string m_location = string.Empty;
        private int m_session = 1;
        private bool m_isAutoOffloadEnabled;
        private int m_shortOutingThresholdSeconds = s_defaultShortOutingThresholdSeconds;
        private bool m_showShortOutings = true;
        private bool m_showDeletedOutings;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Loads the options from the file, or sets the defaults when the file is missing or cannot
        /// be read (the latter sets <see cref="LoadErrors"/>).
        /// </summary>
        /// <param name="filePath">The file the options are kept in.</param>
        /// <param name="outingProperties">The outing properties whose first relative path
        /// suggestion is the default relative path.</param>
        /// <param name="isCustomerToolset">Customer distributions offload automatically by
        /// default.</param>
        public OffloadOptions(string filePath, OutingProperties outingProperties, bool isCustomerToolset)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            m_persistenceFilePath = filePath;
            Locations = new ObservableCollection<string>();
            Names = new ObservableCollection<string>();

            bool loadedSuccessfully = false;

            if (File.Exists(m_persistenceFilePath))
            {
                try
                {
                    using (FileStream fileStream = File.OpenRead(m_persistenceFilePath))
                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        int version = reader.ReadInt32();
                        if (version <= s_currentVersion)
                        {
                            m_location = reader.ReadString();
                            m_session = reader.ReadInt32();
                            ReadStrings(reader, Locations);
                            ReadStrings(reader, Names);
                            m_isAutoOffloadEnabled = reader.ReadBoolean();
                            m_shortOutingThresholdSeconds = reader.ReadInt32();
                            m_showShortOutings = reader.ReadBoolean();
                            m_showDeletedOutings = reader.ReadBoolean();
                            DeleteOutingsOnOffload = reader.ReadBoolean();
                            RootOffloadPath = reader.ReadString();
                            RelativeOffloadPath = reader.ReadString();
                            loadedSuccessfully = true;
                        }
                        else
                        {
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

            if (!loadedSuccessfully)
            {
                m_location = string.Empty;
                m_session = 1;
                Locations.Clear();
                Names.Clear();
                m_isAutoOffloadEnabled = isCustomerToolset;
                m_shortOutingThresholdSeconds = s_defaultShortOutingThresholdSeconds;
                m_showShortOutings = true;
                m_showDeletedOutings = false;
                DeleteOutingsOnOffload = false;
                RootOffloadPath = Path.Combine(Folders.GetFolderPath(Folders.SpecialFolder.MyDocuments), s_defaultRootFolderName);
                RelativeOffloadPath = (outingProperties == null ? null : FirstSuggestion(outingProperties)) ?? s_defaultRelativeOffloadPath;
            }
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Saves the options.
        /// </summary>
        public void Dispose()
        {
            Save();
        }

        /// <summary>
        /// Writes the options to their file; failures are logged only.
        /// </summary>
        public void Save()
        {
            try
            {
                using (FileStream fileStream = File.Create(m_persistenceFilePath))
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    writer.Write(s_currentVersion);
                    writer.Write(m_location ?? string.Empty);
                    writer.Write(m_session);
                    WriteStrings(writer, Locations);
                    WriteStrings(writer, Names);
                    writer.Write(m_isAutoOffloadEnabled);
                    writer.Write(m_shortOutingThresholdSeconds);
                    writer.Write(m_showShortOutings);
                    writer.Write(m_showDeletedOutings);
                    writer.Write(DeleteOutingsOnOffload);
                    writer.Write(RootOffloadPath ?? string.Empty);
                    writer.Write(RelativeOffloadPath ?? string.Empty);
                }
            }
            catch (IOException ex)
            {
                Log.Add(Severity.Error, s_logSource, "Failed to save '{0}': {1}", m_persistenceFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Gives the path of the data file for an outing: the root offload folder joined with the
        /// relative path whose outing property tokens are expanded from the outing.
        /// </summary>
        public string GeneratePdsFilePath(OutingInformation outingInformation)
        {
            if (outingInformation == null)
                throw new ArgumentNullException(nameof(outingInformation));

            return Path.Combine(RootOffloadPath, OutingProperties.ExpandPath(RelativeOffloadPath, outingInformation));
        }

        /// <summary>
        /// The TCP port a device offloads its files from when its setup gives none.
        /// </summary>
        private const int s_defaultOffloadPort = 50011;

        /// <summary>
        /// Gives the TCP port a device offloads its files from: the one its setup's logged
        /// channels give, else the devices' standard one.
        /// </summary>
        public static int GetOffloadPort(DataSets.LoggedChannelsDataSet loggedChannels)
        {
            if (loggedChannels == null)
                throw new ArgumentNullException(nameof(loggedChannels));

            return loggedChannels.OffloadPort != 0 ? loggedChannels.OffloadPort : s_defaultOffloadPort;
        }

        /// <summary>
        /// Gives the folder the raw data sets offloaded from a device are kept in.
        /// </summary>
        public static string GetRawDataSetsStoragePath(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            string deviceFolder = string.Format(CultureInfo.InvariantCulture, "{0} {1}", device.DeviceName, device.SerialNumber);
            foreach (char c in Path.GetInvalidFileNameChars())
                deviceFolder = deviceFolder.Replace(c, '_');

            return Directory.CreateDirectory(Path.Combine(ApplicationDetails.GetHiddenSubStore(s_rawDataSetsFolderName), deviceFolder)).FullName;
        }

        /// <summary>
        /// Kept apart from the constructor: the outing properties type is a WPF resource, which is
        /// only loaded when there is one.
        /// </summary>
        private static string FirstSuggestion(OutingProperties outingProperties)
        {
            return outingProperties.RelativeOffloadPathSuggestions?.FirstOrDefault();
        }

        private static void ReadStrings(BinaryReader reader, Collection<string> strings)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                strings.Add(reader.ReadString());
        }

        private static void WriteStrings(BinaryWriter writer, Collection<string> strings)
        {
            writer.Write(strings.Count);
            foreach (string value in strings)
                writer.Write(value ?? string.Empty);
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets a value indicating whether the file could not be read.
        /// </summary>
        public bool LoadErrors { get; private set; }

        /// <summary>
        /// Gets or sets the location written into new outings; a new location is added to
        /// <see cref="Locations"/>.
        /// </summary>
        public string Location
        {
            get { return m_location; }
            set
            {
                if (m_location == value)
                    return;

                m_location = value;

                if (!string.IsNullOrEmpty(value) && !Locations.Contains(value))
                    Locations.Add(value);

                LocationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler LocationChanged;

        /// <summary>
        /// Gets the locations used before.
        /// </summary>
        public ObservableCollection<string> Locations { get; private set; }

        /// <summary>
        /// Gets the outing names used before.
        /// </summary>
        public ObservableCollection<string> Names { get; private set; }

        /// <summary>
        /// Gets or sets the session number written into new outings.
        /// </summary>
        public int Session
        {
            get { return m_session; }
            set
            {
                if (m_session == value)
                    return;

                m_session = value;
                SessionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SessionChanged;

        /// <summary>
        /// Gets or sets a value indicating whether devices are offloaded when they connect.
        /// </summary>
        public bool IsAutoOffloadEnabled
        {
            get { return m_isAutoOffloadEnabled; }
            set
            {
                if (m_isAutoOffloadEnabled == value)
                    return;

                m_isAutoOffloadEnabled = value;
                IsAutoOffloadEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsAutoOffloadEnabledChanged;

        /// <summary>
        /// Gets or sets the duration in seconds up to which an outing counts as short.
        /// </summary>
        public int ShortOutingThresholdSeconds
        {
            get { return m_shortOutingThresholdSeconds; }
            set
            {
                if (m_shortOutingThresholdSeconds == value)
                    return;

                m_shortOutingThresholdSeconds = value;
                ShortOutingThresholdSecondsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ShortOutingThresholdSecondsChanged;

        /// <summary>
        /// Gets or sets a value indicating whether short outings are listed.
        /// </summary>
        public bool ShowShortOutings
        {
            get { return m_showShortOutings; }
            set
            {
                if (m_showShortOutings == value)
                    return;

                m_showShortOutings = value;
                ShowShortOutingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ShowShortOutingsChanged;

        /// <summary>
        /// Gets or sets a value indicating whether deleted outings are listed.
        /// </summary>
        public bool ShowDeletedOutings
        {
            get { return m_showDeletedOutings; }
            set
            {
                if (m_showDeletedOutings == value)
                    return;

                m_showDeletedOutings = value;
                ShowDeletedOutingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ShowDeletedOutingsChanged;

        /// <summary>
        /// Gets or sets a value indicating whether outings are deleted from the device once
        /// offloaded.
        /// </summary>
        public bool DeleteOutingsOnOffload { get; set; }

        /// <summary>
        /// Gets or sets the folder outing files are written under.
        /// </summary>
        public string RootOffloadPath { get; set; }

        /// <summary>
        /// Gets or sets the path, below <see cref="RootOffloadPath"/>, of outing files; its
        /// &lt;token&gt; parts are outing properties.
        /// </summary>
        public string RelativeOffloadPath { get; set; }

        #endregion
    }
}
