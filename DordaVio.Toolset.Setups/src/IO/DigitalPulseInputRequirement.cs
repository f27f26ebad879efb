/*
 * Describes a requirement for a digital pulse input resource, identified by an InputKey. Serialize
 * writes this class's version number and then the base class data. Deserialize reads that number
 * first and refuses data from a newer version before handing the rest to the base class. Overrides
 * supply the wrong-resource message and the type display name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class DigitalPulseInputRequirement : ResourceRequirement<DigitalPulseInput>
	{
		/// <summary>
		/// Written ahead of the base data. Any stored version up to this value is accepted on read,
		/// so raising it keeps older data loadable.
		/// </summary>
		private const int s_currentVersion = 1;

		public DigitalPulseInputRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
			: base(UsageRestrictions.None, validation, fixedRequirements)
		{
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			int dataVersion = reader.ReadInt32();
			// For example, data written as version 1 loads, but a stream starting with 2 throws
			// here before any base data is consumed.
			if (dataVersion > s_currentVersion)
			{
				throw new IOException(SetupElement.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			// Must stay in the same order that Deserialize reads: version first, then base data.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
		}

		public InputKey Key
		{
			get
			{
				// The as-cast yields null when the stored key is not an InputKey, rather than
				// throwing.
				return ResourceKey as InputKey;
			}

			set
			{
				ResourceKey = value;
			}
		}

		[SuppressMessage(
			"Microsoft.Design",
			"CA1062:Validate arguments of public methods",
			MessageId = "0")]
		protected override string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotADigitalPulseInput, resource.Name);
		}

		protected override string GetResourceTypeDisplayName()
		{
			return ResourceKey.GetTypeDisplayName(typeof(InputKey));
		}
	}
}
