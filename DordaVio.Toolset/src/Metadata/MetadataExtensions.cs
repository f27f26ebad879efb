/*
 * Groups the metadata-side helper types. One converts Ethernet device infos into metadata
 * device-context infos. MetadataInfo is an immutable record, and a comparer treats AutoCodingKeys
 * as equal by major and minor model version only. Other types are XAML-friendly device category
 * classes and an assembly attribute that checks a default IPv4 device address. Two
 * dismissed-update record types hand a file extension, a key comparer and a key reader to their
 * base class, and look in MetadataCache for cached entries newer than a given key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Markup;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication;
using DordaVio.Diagnostics;
using DordaVio.Toolset.PropertyDatabases;
using System.ComponentModel;
using System.Net.Sockets;
using Version = System.Version;

namespace DordaVio.Toolset.Metadata
{
	public static class MetadataDeviceContextDeviceInfoExtensions
	{
		/// <summary>
		/// The projection is lazy, so each Ethernet info is converted only when the result is
		/// enumerated. Name, address, OS port and endianness are copied across.
		/// </summary>
		public static IEnumerable<MetadataDeviceContextDeviceInfo> ToMetadataDeviceContextInfos(this IEnumerable<EthernetDeviceContextInfo> info)
		{
			return info.Select(ethInfo => new MetadataDeviceContextDeviceInfo(ethInfo.Name, ethInfo.Address, ethInfo.OSPort, ethInfo.IsLittleEndian));
		}
	}

	public class MetadataInfo
	{
		/// <summary>
		/// Only the minimum toolset version is required. A null isLittleEndian is kept as null, and
		/// the name and tag are stored as given, null included.
		/// </summary>
		public MetadataInfo(Version minimumToolsetVersion, bool? isLittleEndian, string deviceName, string preReleaseTag)
        {
            if (minimumToolsetVersion == null)
                throw new ArgumentNullException(nameof(minimumToolsetVersion));

            MinimumToolsetVersion = minimumToolsetVersion;
            IsLittleEndian = isLittleEndian;
            DeviceName = deviceName;
            PreReleaseTag = preReleaseTag;
        }

        public Version MinimumToolsetVersion { get; }

        public bool? IsLittleEndian { get; }

        public string DeviceName { get; }

        public string PreReleaseTag { get; }
    }

	/// <summary>
	/// Build and revision are ignored, so keys whose model versions are 2.3.1 and 2.3.7 are equal
	/// if their metadata and project names match.
	/// </summary>
	public class AutoCodingKeyMajorMinorEqualityComparer : IEqualityComparer<AutoCodingKey>
	{
		public static readonly AutoCodingKeyMajorMinorEqualityComparer Instance = new AutoCodingKeyMajorMinorEqualityComparer();

		private AutoCodingKeyMajorMinorEqualityComparer() { }

		public bool Equals(AutoCodingKey x, AutoCodingKey y)
		{
			// Two nulls are equal and exactly one null is unequal. Otherwise the metadata name
			// (ordinal), project name, major and minor versions must all match.
			return x == null ? y == null : y == null ? false 
                :x.MetadataName.Equals(y.MetadataName, StringComparison.Ordinal) 
                    && x.ProjectName.Equals(y.ProjectName)
                    && x.ModelVersion.Major == y.ModelVersion.Major
                    && x.ModelVersion.Minor == y.ModelVersion.Minor;
		}

		public int GetHashCode(AutoCodingKey obj)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));
            
            // Hashes only the fields that Equals compares, so two keys that Equals treats as equal
            // always get the same hash.
            return obj.MetadataName.GetHashCode()
                ^ obj.ProjectName.GetHashCode()
                ^ obj.ModelVersion.Major.GetHashCode()
                ^ obj.ModelVersion.Minor.GetHashCode();
		}
	}

	public class AuxiliaryDeviceCategory
	{
		public string DeviceName { get; set; }
		public string Default { get; set; }
	}

	public class CompatibleDevice
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// The constructor checks the string at once, so a bad address throws when the attribute is
	/// instantiated, for example when it is read through reflection.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class DefaultDeviceAddressAttribute : Attribute
	{
		public DefaultDeviceAddressAttribute(string address)
		{
            Address = Parse(address);
		}

		public static IPAddress Parse(string address)
		{
			if (String.IsNullOrEmpty(address))
				throw new ArgumentNullException(nameof(address));

            var ip = IPAddress.Parse(address);
            // IPv6 literals parse without error, so the address family has to be checked
            // separately.
            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException($"The address must be an IPV4 address", nameof(address));
            }
            if (ip.Equals(IPAddress.None) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast))
            {
                throw new ArgumentOutOfRangeException(nameof(address));
            }
            return ip;
        }

		public IPAddress Address { get; private set; }
	}
	public class CompatibleDeviceCollection : System.Collections.ObjectModel.Collection<CompatibleDevice> { }

	/// <summary>
	/// Child elements written inside a DeviceCategory in XAML are added to AuxiliaryDevices.
	/// </summary>
	[ContentProperty("AuxiliaryDevices")]
	public class DeviceCategory
	{
		/// <summary>
		/// The setter is private, so designers and XAML serialize and fill the collection's items
		/// rather than assign a new collection.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public System.Collections.ObjectModel.Collection<AuxiliaryDeviceCategory> AuxiliaryDevices { get; private set; }

		public string Default { get; set; }

		public DeviceCategory()
		{
			// Created here so that content added from XAML always goes into a non-null collection.
			AuxiliaryDevices = new System.Collections.ObjectModel.Collection<AuxiliaryDeviceCategory>();
		}
	}

	#region Update Cache Type Configuration


	/// <summary>
	/// Keyed by AutoCodingKey and compared with the major/minor comparer, so a dismissal recorded
	/// for 1.2.0 matches a key for 1.2.9. Stored keys are rebuilt through the reader constructor of
	/// AutoCodingKey.
	/// </summary>
	internal class DismissedModelUpdateRecords : DismissedSetupUpdateRecords<AutoCodingKey>
	{
		public DismissedModelUpdateRecords(string rootCacheFolder, MetadataCache metadataCache)
			: base(
				rootCacheFolder, 
				FileExtension,
				AutoCodingKeyMajorMinorEqualityComparer.Instance,
				reader => new AutoCodingKey(reader))
		{
			m_metadataCache = metadataCache;
		}

		#region Properties

		public static string FileExtension
		{
			get
			{
				return "dismissedModel";
			}
		}

		#endregion // Properties

		#region Class Data Members

		private readonly MetadataCache m_metadataCache;

		#endregion // Class Data Members

		/// <summary>
		/// Returns cached keys with the same metadata name whose full model version is strictly
		/// greater. Example: for setup 1.2.0 and cached 1.1.9, 1.2.5 and 1.3.0, the result is 1.2.5
		/// and 1.3.0.
		/// </summary>
		protected override IEnumerable<AutoCodingKey> GetAvailableUpdates(AutoCodingKey setupKey)
		{
			if (setupKey == null)
				throw new ArgumentNullException(nameof(setupKey));

			var associatedModels = new HashSet<AutoCodingKey>();
			foreach (var potentialModel in m_metadataCache.GetCachedAutoCodingKeysForMetadataName(setupKey.MetadataName))
			{
				if (setupKey.ModelVersion < potentialModel.ModelVersion)
				{
					associatedModels.Add(potentialModel);
				}
			}
			return associatedModels;
		}
	}

	/// <summary>
	/// Counterpart for MetadataKey. It uses MetadataKeyEqualityComparer, and stored keys are
	/// rebuilt through the reader constructor of MetadataKey.
	/// </summary>
	internal class DismissedMetadataUpdateRecords : DismissedSetupUpdateRecords<MetadataKey>
	{
		public DismissedMetadataUpdateRecords(string rootCacheFolder, MetadataCache metadataCache) 
			: base(
				rootCacheFolder, 
				FileExtension,
				MetadataKeyEqualityComparer.Instance,
				reader => new MetadataKey(reader))
		{
            m_metadataCache = metadataCache;
		}

		#region Class Data Members

		private readonly MetadataCache m_metadataCache;

		#endregion // Class Data Members

		#region Properties

		public static string FileExtension
		{
			get
			{
				return "dismissedMetadata";
			}
		}

		#endregion // Properties

		/// <summary>
		/// Keeps cached keys whose MetadataName equals the setup key's by ordinal string equality
		/// and whose MetadataVersion is strictly greater. An equal version is not counted as an
		/// update.
		/// </summary>
		protected override IEnumerable<MetadataKey> GetAvailableUpdates(MetadataKey setupKey)
		{
			var associatedMetadata = new HashSet<MetadataKey>();
			foreach (var itemInCacheWithMatchingMetadataName in m_metadataCache.GetCachedMetadataKeys().Where(k => k.MetadataName == setupKey.MetadataName))
			{
				if (setupKey.MetadataVersion < itemInCacheWithMatchingMetadataName.MetadataVersion)
				{
					associatedMetadata.Add(itemInCacheWithMatchingMetadataName);
				}
			}

			return associatedMetadata;
		}
	}
	#endregion // Update Cache Type Configuration
}
