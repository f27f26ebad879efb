using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.RemovableStorage.Manager
{
    /// <summary>
    /// Represents a class for holding information about a removable storage device
    /// </summary>
    public sealed class DeviceInfo
    {
        /// <summary>
        /// reference to the drive information provided by .Net
        /// </summary>
        private readonly DriveInfo m_driveInfo;

        /// <summary>
        /// WMI namespace queried for drive information
        /// </summary>
        private const string s_rootWMINamespace = "root\\CIMV2";

        /// <summary>
        /// Log source for this class
        /// </summary>
        private const string s_logSource = "RemoveableStorage DeviceInfo";

        /// <summary>
        /// internal Constructor for the DeviceInfo
        /// </summary>
        /// <param name="driveLetter">Drive letter (e.g. D:)</param>
        /// <param name="driveInfo">.Net DiveInfo</param>
        /// <param name="friendlyName">Friendly Name of the device</param>
        /// <param name="isBootable">Bootable flag</param>
        /// <param name="isUsbDevice">USB device flag</param>
        /// <param name="isVolumeDirty">Volume dirty flag</param>
        /// <param name="partitionCount">Number of partitions</param>
        internal DeviceInfo(string driveLetter, DriveInfo driveInfo, string friendlyName, bool isBootable, bool isUsbDevice, bool isVolumeDirty, int partitionCount)
        {
            // The drive letter is stored without a trailing backslash (e.g. "D:"), matching the
            // WMI Win32_LogicalDisk Name and the dictionary key used by GetDevices.
            DriveLetter = driveLetter;
            m_driveInfo = driveInfo;
            FriendlyName = friendlyName;
            IsBootable = isBootable;
            IsUsbDevice = isUsbDevice;
            IsVolumeDirty = isVolumeDirty;
            PartitionCount = partitionCount;
        }

        #region properties

        /// <summary>
        /// Gets the drive letter (e.g. D:)
        /// </summary>
        public string DriveLetter { get; private set; }

        /// <summary>
        /// Gets the name associated with this drive. On Windows systems, this property returns the drive letter and volume label
        /// </summary>
        public string Name
        {
            // The root of the drive letter: "D:" gives "D:\", as DriveInfo names it on Windows. Where
            // there are no drive letters, the device's root folder stands in its place.
            get { return DriveLetter.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Gets the drive type
        /// </summary>
        public DriveType DriveType
        {
            get { return m_driveInfo.DriveType; }
        }

        /// <summary>
        /// Gets the total free space available on a drive, in bytes
        /// </summary>
        public long TotalFreeSpace
        {
            // Read live from DriveInfo on each access, so the value can change between calls and
            // can throw if the drive is removed after enumeration.
            get { return m_driveInfo.TotalFreeSpace; }
        }

        /// <summary>
        /// Gets the total size of storage space on the drive, in bytes
        /// </summary>
        public long TotalSize
        {
            get { return m_driveInfo.TotalSize; }
        }

        /// <summary>
        /// Gets the friendly name of the device
        /// </summary>
        public string FriendlyName { get; private set; }

        /// <summary>
        /// Gets or sets whether the device is bootable
        /// </summary>
        public bool IsBootable { get; set; }

        /// <summary>
        /// Gets whether this device is a USB device
        /// </summary>
        public bool IsUsbDevice { get; private set; }

        /// <summary>
        /// Gets or sets whether the volume is dirty
        /// </summary>
        public bool IsVolumeDirty { get; set; }

        /// <summary>
        /// Gets the partition count on the device
        /// </summary>
        public int PartitionCount { get; private set; }

        /// <summary>
        /// Gets or sets amount of blocks in size
        /// </summary>
        public uint BlockSize { get; set; }

        #endregion

        /// <summary>
        /// Reset to null at the start of each GetDevices call and set only when DriveInfo.GetDrives
        /// fails; WMI failures are logged instead and leave it untouched.
        /// </summary>
        public static string LastError { get; private set; }

        #region Static Methods

        /// <summary>
        /// Get a IDictionary of USB devices connected to the System
        /// </summary>
        /// <returns>Null if no devices connected, a Dictionary of Device Info structures, indexed by drive letter</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.Management.ManagementObject.GetPropertyValue(System.String)", Justification = "no matter"), SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.Management.ManagementObject.Item[System.String].get", Justification = "no matter"), SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "cosmetic"), SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Object.ToString", Justification = "no matter")]
        public static IReadOnlyDictionary<string, DeviceInfo> GetDevices()
        {
            // Cleared first so a message from an earlier call does not survive a successful one.
            LastError = null;
            Dictionary<string, DeviceInfo> devices = new Dictionary<string, DeviceInfo>();
            // Disks, partitions and volumes are listed through WMI, which only Windows has.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Log.Add(Severity.Warning, s_logSource, "Removable storage devices are listed through WMI, which this platform does not have");
                return devices;
            }
            IEnumerable<DriveInfo> drives = GetLogicalDrives();
            // With no logical drives there is nothing to match WMI disks against, so WMI is not
            // queried and an empty dictionary is returned, never null.
            if (drives.Any())
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(s_rootWMINamespace, "Select * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection diskDrives = searcher.Get())
                {
                    try
                    {
                        foreach (ManagementObject diskDrive in diskDrives)
                        {
                            string caption = diskDrive.PropertyAsString("Caption");
                            // A disk counts as USB when its PNP device ID contains "USBSTOR" in
                            // any case; a missing ID yields an empty string, so the disk is
                            // treated as not USB.
                            bool isUSBDevice = diskDrive.PropertyAsString("PNPDeviceID").ToUpper(CultureInfo.InvariantCulture).Contains("USBSTOR");
                            try
                            {
                                // Each disk's partitions are queried separately, so a failure here
                                // skips only this disk and the outer loop moves on to the next.
                                ManagementObjectCollection partitions = diskDrive.GetRelated("Win32_DiskPartition");
                                foreach (ManagementObject part in partitions)
                                {
                                    bool isBootableA = part.PropertyAsBool("Bootable");
                                    bool isBootableB = part.PropertyAsBool("BootPartition");
                                    // Collects every letter seen under this partition so that a
                                    // failure part way through can undo all entries it added.
                                    List<string> driveLetters = new List<string>();
                                    try
                                    {
                                        foreach (ManagementObject logical in part.GetRelated("Win32_LogicalDisk"))
                                        {
                                            bool isVolumeDirty = logical.PropertyAsBool("VolumeDirty");
                                            string driveLetter = logical.PropertyAsString("Name");
                                            driveLetters.Add(driveLetter);
                                            DeviceInfo info;
                                            // A drive letter can be reached again from another
                                            // partition; only the first sighting creates the
                                            // entry, later ones just merge flags.
                                            if (!devices.TryGetValue(driveLetter, out info))
                                            {
                                                // DriveInfo names end in a backslash ("D:\") while
                                                // WMI names do not ("D:"), so the first two
                                                // characters are compared ordinally.
                                                DriveInfo driveInfo = drives.FirstOrDefault(d => String.Equals(StripBackSlashFromDriveLetter(d.Name), driveLetter, StringComparison.Ordinal));
                                                // Drives that are not ready are skipped, since
                                                // reading their size would throw. Fixed disks are
                                                // accepted only when they sit on a USB bus.
                                                if (driveInfo != null && driveInfo.IsReady && (driveInfo.DriveType == DriveType.Removable || isUSBDevice))
                                                {
                                                    // The partition count is that of the whole physical
                                                    // disk, not of this logical drive.
                                                    devices.Add(driveLetter, new DeviceInfo(driveLetter, driveInfo, caption, isBootableA || isBootableB, isUSBDevice, isVolumeDirty, partitions.Count));
                                                }
                                            }
                                            else
                                            {
                                                // if we already have info for this drive we may be being notified that one of its
                                                // partitions is marked bootable and / or is in an unclean state which would change
                                                // tha bootable and / or unclean flags of the device
                                                info.IsBootable |= isBootableA || isBootableB;
                                                // Flags are OR-ed so that once any partition reports
                                                // bootable or dirty the device stays marked that
                                                // way.
                                                info.IsVolumeDirty |= isVolumeDirty;
                                            }
                                        }
                                    }
                                    catch (ManagementException ex)
                                    {
                                        Log.Add(Severity.Warning, s_logSource, "Failed to enumerate logical disk properties ({0})", ex.Message);
                                        // Removes only the letters met under the failing
                                        // partition; entries from earlier partitions of the same
                                        // disk are kept.
                                        foreach (string driveLetter in driveLetters)
                                        {
                                            devices.Remove(driveLetter);
                                            Log.Add(Severity.Warning, s_logSource, "Removing partial information obtained for {0}:", driveLetter);
                                        }
                                    }
                                }
                            }
                            catch (ManagementException ex)
                            {
                                Log.Add(Severity.Warning, s_logSource, "Failed to query for drive partitions ({0})", ex.Message);
                            }
                        }
                    }
                    catch (ManagementException ex)
                    {
                        Log.Add(Severity.Error, s_logSource, "Failed to enumerate disk drives ({0})", ex.Message);
                    }
                }
                // Block sizes are filled in as a second pass over Win32_Volume because
                // Win32_LogicalDisk does not provide them.
                if (devices.Any())
                {
                    // if some devices we queried, we can go on to retrieve 
                    // the block sizes.
                    QueryBlockSizes(devices);
                }
            }
            return devices;
        }

        /// <summary>
        /// Query the block size for each volume
        /// </summary>
        /// <param name="devices">IDictionary of devices</param>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "only once")]
        private static void QueryBlockSizes(IDictionary<string, DeviceInfo> devices)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(s_rootWMINamespace, "Select * FROM Win32_Volume"))
            using (ManagementObjectCollection volumes = searcher.Get())
            {
                try
                {
                    // Volumes without a drive letter yield an empty string, which never matches a
                    // key, so they are ignored.
                    foreach (ManagementObject volume in volumes)
                    {
                        try
                        {
                            string driveLetter = volume.PropertyAsString("DriveLetter");
                            DeviceInfo di;
                            uint blockSize;
                            if (devices.TryGetValue(driveLetter, out di))
                            {
                                // If the property is missing or cannot be parsed, BlockSize stays
                                // 0 and the device is dropped below.
                                if (volume.TryGetPropertyAsUnsignedInt("BlockSize", out blockSize))
                                {
                                    di.BlockSize = blockSize;
                                }
                            }
                        }
                        catch (ManagementException ex)
                        {
                            Log.Add(Severity.Warning, s_logSource, "Failed to enumerate drive properties ({0})", ex.Message);
                        }
                    }
                }
                catch (ManagementException ex)
                {
                    Log.Add(Severity.Error, s_logSource, "Failed to enumerate disk volumes ({0})", ex.Message);
                }
            }
            // now remove any observed devices that don't have a block size - potential network drive
            foreach (var dev in devices.ToList())
            {
                // A block size of 0 means the value was never set. This also drops every device
                // when the volume query itself failed.
                if (dev.Value.BlockSize == 0)
                {
                    devices.Remove(dev.Key);
                    Log.Add(Severity.Warning, s_logSource, "Failed to determine block size for {0}:, removing", dev.Key);
                }
            }
        }

        /// <summary>
        /// Strip back slash from drive letter (e.g. "D:\")
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        private static string StripBackSlashFromDriveLetter(string driveLetter)
        {
            // Assumes a name of at least two characters of the form "X:"; a shorter name would
            // throw ArgumentOutOfRangeException.
            return driveLetter.Substring(0, 2);
        }

        /// <summary>
        /// Gets an IEnumerable of Logical Drives
        /// </summary>
        /// <returns>IEnumerable of DriveInfo</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "need to be general")]
        private static IEnumerable<DriveInfo> GetLogicalDrives()
        {
            // Starts as an empty list, so callers receive an empty sequence rather than null when
            // GetDrives throws.
            IEnumerable<DriveInfo> drives = new List<DriveInfo>();
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (IOException)
            {
                // Only IOException and UnauthorizedAccessException are caught; any other exception
                // reaches the caller of GetDevices.
                LastError = ManagerResources.Error_DriveInfoInputOutput;
            }
            catch (UnauthorizedAccessException)
            {
                LastError = ManagerResources.Error_DriveInfoUnauthorizedAccess;
            }
            return drives;
        }

        #endregion
    }
}
