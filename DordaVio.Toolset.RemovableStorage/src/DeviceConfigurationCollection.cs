using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The logging files to put on a removable storage device, one <see cref="DeviceConfiguration"/> each. It is
    /// kept as XML: in <see cref="FileName"/> beside the logging files, and in exported setup files.
    /// <code>
    /// &lt;RemovableStorage&gt;
    ///   &lt;Device Name="ECU" StorageAllocation="Auto|Fixed|Percentage" FixedSizeInGiB="1.5" Percentage="50"
    ///           StandardLoggers="1" ScrutineeringFraction="0.1" StandardOutingRecords="256" ScrutineeringOutingRecords="64"
    ///           SetupRecordChunks="16" SetupDataChunks="2048"&gt;
    ///     &lt;SetupFile Path="Metadata" /&gt; ...
    ///   &lt;/Device&gt; ...
    /// &lt;/RemovableStorage&gt;
    /// </code>
    /// Only Name and StorageAllocation are required; the others take their defaults.
    /// </summary>
    public sealed class DeviceConfigurationCollection : IDisposable
    {
        /// <summary>
        /// The name of the configuration file beside the logging files.
        /// </summary>
        public const string FileName = "rlu.xml";

        /// <summary>
        /// The extension of exported configuration files.
        /// </summary>
        public const string FileExtensionWithPeriod = ".rls";

        /// <summary>
        /// The chunk size used until a device's block size is known.
        /// </summary>
        public const uint DefaultChunkSize = 32768;

        private const double s_bytesPerGiB = 1024.0 * 1024.0 * 1024.0;
        private const string s_rootElement = "RemovableStorage";
        private const string s_deviceElement = "Device";
        private const string s_setupFileElement = "SetupFile";

        private readonly ObservableCollection<DeviceConfiguration> m_configurations = new ObservableCollection<DeviceConfiguration>();
        private uint m_chunkSize;
        private double m_totalSizeInGiB;

        public DeviceConfigurationCollection(uint chunkSize)
        {
            m_chunkSize = chunkSize;
            DeviceConfigurations = new ReadOnlyObservableCollection<DeviceConfiguration>(m_configurations);
        }

        /// <summary>
        /// Loads the configurations of <paramref name="filePath"/>.
        /// </summary>
        public DeviceConfigurationCollection(string filePath, uint chunkSize)
            : this(chunkSize)
        {
            Import(filePath);
        }

        public void Dispose()
        {
            foreach (DeviceConfiguration configuration in m_configurations)
            {
                configuration.StorageAllocationTypeChanged -= configuration_Changed;
                configuration.DeviceNameChanged -= configuration_Changed;
            }
        }

        /// <summary>
        /// Gets the configurations, in the order of their files (0.rlu, 1.rlu, ...).
        /// </summary>
        public ReadOnlyObservableCollection<DeviceConfiguration> DeviceConfigurations { get; }

        /// <summary>
        /// Gets or sets the chunk size of every configuration.
        /// </summary>
        public uint ChunkSize
        {
            get { return m_chunkSize; }
            set
            {
                m_chunkSize = value;
                UpdateChunkAllocation(value, m_totalSizeInGiB);
            }
        }

        /// <summary>
        /// Gets or sets the size of the device in GiB that the configurations share.
        /// </summary>
        public double TotalSizeInGiB
        {
            get { return m_totalSizeInGiB; }
            set { UpdateChunkAllocation(m_chunkSize, value); }
        }

        /// <summary>
        /// Gets the problems that keep the configurations from being written.
        /// </summary>
        public Collection<string> Errors { get; } = new Collection<string>();

        /// <summary>
        /// Raised when <see cref="Errors"/> changes.
        /// </summary>
        public event EventHandler ErrorsChanged;

        /// <summary>
        /// Adds a configuration with the defaults.
        /// </summary>
        public DeviceConfiguration Add()
        {
            var configuration = new DeviceConfiguration(m_chunkSize);
            AddConfiguration(configuration);
            UpdateChunkAllocation(m_chunkSize, m_totalSizeInGiB);
            return configuration;
        }

        /// <summary>
        /// Removes a configuration.
        /// </summary>
        public void Remove(DeviceConfiguration configuration)
        {
            if (m_configurations.Remove(configuration))
            {
                configuration.StorageAllocationTypeChanged -= configuration_Changed;
                configuration.DeviceNameChanged -= configuration_Changed;
                UpdateChunkAllocation(m_chunkSize, m_totalSizeInGiB);
            }
        }

        /// <summary>
        /// Works out each configuration's size in chunks from <paramref name="sizeInGiB"/> of space. Files take
        /// whole blocks of <paramref name="blockSize"/> bytes (whole chunks where the chunk is larger), and one
        /// block a file is left for the file system. Fixed and percentage sizes are taken first, and the
        /// automatic configurations share what they leave.
        /// </summary>
        public void UpdateChunkAllocation(uint blockSize, double sizeInGiB)
        {
            m_totalSizeInGiB = sizeInGiB;
            ulong unit = Math.Max(m_chunkSize, blockSize);
            ulong chunksPerUnit = unit / m_chunkSize;
            ulong totalUnits = (ulong)Math.Max(0.0, Math.Floor(sizeInGiB * s_bytesPerGiB / unit));
            totalUnits -= Math.Min(totalUnits, (ulong)m_configurations.Count);

            ulong usedUnits = 0;
            foreach (DeviceConfiguration configuration in m_configurations)
            {
                configuration.ChunkSize = m_chunkSize;
                ulong units = 0;
                switch (configuration.StorageAllocationType)
                {
                    case StorageAllocationType.Fixed:
                        units = (ulong)Math.Floor(configuration.FixedSizeInGiB * s_bytesPerGiB / unit);
                        break;
                    case StorageAllocationType.Percentage:
                        units = (ulong)Math.Floor(totalUnits * configuration.Percentage / 100.0);
                        break;
                    case StorageAllocationType.Auto:
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(configuration.StorageAllocationType), (int)configuration.StorageAllocationType, typeof(StorageAllocationType));
                }
                configuration.AllocatedChunks = (uint)Math.Min(units * chunksPerUnit, uint.MaxValue);
                usedUnits += units;
            }

            int autoCount = m_configurations.Count(c => c.StorageAllocationType == StorageAllocationType.Auto);
            ulong autoUnits = (autoCount == 0 || usedUnits >= totalUnits) ? 0 : (totalUnits - usedUnits) / (ulong)autoCount;
            foreach (DeviceConfiguration configuration in m_configurations.Where(c => c.StorageAllocationType == StorageAllocationType.Auto))
            {
                configuration.AllocatedChunks = (uint)Math.Min(autoUnits * chunksPerUnit, uint.MaxValue);
            }

            UpdateErrors(usedUnits * unit / s_bytesPerGiB, totalUnits * unit / s_bytesPerGiB, usedUnits > totalUnits);
        }

        /// <summary>
        /// Replaces the configurations with those of the file.
        /// </summary>
        /// <exception cref="XmlException">The file is not XML.</exception>
        /// <exception cref="FormatException">A number does not parse.</exception>
        /// <exception cref="NullReferenceException">A required attribute is missing.</exception>
        /// <exception cref="NotSupportedException">The file is not a configuration file, or names an unknown allocation type.</exception>
        public void Import(string filePath)
        {
            XElement root = XDocument.Load(filePath).Root;
            if (root == null || root.Name != s_rootElement)
            {
                throw new NotSupportedException("The file does not hold removable storage configurations");
            }

            Dispose();
            m_configurations.Clear();
            foreach (XElement element in root.Elements(s_deviceElement))
            {
                var configuration = new DeviceConfiguration(m_chunkSize);
                configuration.DeviceName = element.Attribute("Name").Value;
                string allocation = element.Attribute("StorageAllocation").Value;
                if (!Enum.IsDefined(typeof(StorageAllocationType), allocation))
                {
                    throw new NotSupportedException("Unknown storage allocation type: " + allocation);
                }
                configuration.StorageAllocationType = (StorageAllocationType)Enum.Parse(typeof(StorageAllocationType), allocation);
                configuration.FixedSizeInGiB = ReadDouble(element, "FixedSizeInGiB", 0.0);
                configuration.Percentage = ReadDouble(element, "Percentage", 0.0);
                configuration.StandardLoggerCount = ReadUInt(element, "StandardLoggers", configuration.StandardLoggerCount);
                configuration.ScrutineeringFraction = ReadDouble(element, "ScrutineeringFraction", configuration.ScrutineeringFraction);
                configuration.MaximumStandardLoggerOutingRecordCount = ReadUInt(element, "StandardOutingRecords", configuration.MaximumStandardLoggerOutingRecordCount);
                configuration.MaximumScrutineeringLoggerOutingRecordCount = ReadUInt(element, "ScrutineeringOutingRecords", configuration.MaximumScrutineeringLoggerOutingRecordCount);
                configuration.SetupRecordChunkCount = ReadUInt(element, "SetupRecordChunks", configuration.SetupRecordChunkCount);
                configuration.SetupDataChunkCount = ReadUInt(element, "SetupDataChunks", configuration.SetupDataChunkCount);
                configuration.SetVariant(element.Attribute("Variant")?.Value,
                    Version.TryParse(element.Attribute("VariantVersion")?.Value, out Version variantVersion) ? variantVersion : null);
                if (element.Elements(s_setupFileElement).Any())
                {
                    configuration.SetupFiles = element.Elements(s_setupFileElement).Select(e => new SetupFile(e.Attribute("Path").Value)).ToList().AsReadOnly();
                }
                AddConfiguration(configuration);
            }
            UpdateChunkAllocation(m_chunkSize, m_totalSizeInGiB);
        }

        /// <summary>
        /// Writes the configurations to a file.
        /// </summary>
        public void Export(string filePath)
        {
            var root = new XElement(s_rootElement,
                m_configurations.Select(c => new XElement(s_deviceElement,
                    new XAttribute("Name", c.DeviceName ?? string.Empty),
                    new XAttribute("StorageAllocation", c.StorageAllocationType),
                    new XAttribute("FixedSizeInGiB", c.FixedSizeInGiB.ToString("R", CultureInfo.InvariantCulture)),
                    new XAttribute("Percentage", c.Percentage.ToString("R", CultureInfo.InvariantCulture)),
                    new XAttribute("StandardLoggers", c.StandardLoggerCount),
                    new XAttribute("ScrutineeringFraction", c.ScrutineeringFraction.ToString("R", CultureInfo.InvariantCulture)),
                    new XAttribute("StandardOutingRecords", c.MaximumStandardLoggerOutingRecordCount),
                    new XAttribute("ScrutineeringOutingRecords", c.MaximumScrutineeringLoggerOutingRecordCount),
                    new XAttribute("SetupRecordChunks", c.SetupRecordChunkCount),
                    new XAttribute("SetupDataChunks", c.SetupDataChunkCount),
                    c.VariantName == null ? null : new XAttribute("Variant", c.VariantName),
                    c.VariantVersion == null ? null : new XAttribute("VariantVersion", c.VariantVersion),
                    c.SetupFiles.Select(f => new XElement(s_setupFileElement, new XAttribute("Path", f.FilePath))))));
            new XDocument(root).Save(filePath);
        }

        private void AddConfiguration(DeviceConfiguration configuration)
        {
            configuration.StorageAllocationTypeChanged += configuration_Changed;
            configuration.DeviceNameChanged += configuration_Changed;
            m_configurations.Add(configuration);
        }

        private void configuration_Changed(object sender, EventArgs e)
        {
            UpdateChunkAllocation(m_chunkSize, m_totalSizeInGiB);
        }

        private void UpdateErrors(double requiredGiB, double availableGiB, bool isOverallocated)
        {
            var errors = new Collection<string>();
            if (m_configurations.Any(c => string.IsNullOrEmpty(c.DeviceName)))
            {
                errors.Add(RemovableStorageResources.Error_NoDeviceName);
            }
            if (isOverallocated)
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture, RemovableStorageResources.Error_InsufficientSpace, requiredGiB, availableGiB));
            }

            if (!errors.SequenceEqual(Errors))
            {
                Errors.Clear();
                foreach (string error in errors)
                {
                    Errors.Add(error);
                }
                ErrorsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static double ReadDouble(XElement element, string name, double defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : double.Parse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static uint ReadUInt(XElement element, string name, uint defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : uint.Parse(attribute.Value, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
