using System;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// A requirement for an input or output of the device (a connector): the required resource must exist on the
	/// system, and may be required for exclusive use.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class IORequirement : ResourceRequirement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<bool, IORequirement> s_isExclusive =
			CreateProperty(requirement => requirement.IsExclusive, new PersistedBooleanData<IORequirement>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));
		private static readonly SmartProperty<int, IORequirement> s_minimumRate =
			CreateProperty(requirement => requirement.MinimumRate, new PersistedIntegerData<IORequirement>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));
		private static readonly SmartProperty<int, IORequirement> s_maximumRate =
			CreateProperty(requirement => requirement.MaximumRate, new PersistedIntegerData<IORequirement>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));

		/// <summary>The fixed requirements of a requirement for a connector of the device, which must exist on the system.</summary>
		public const FixedRequirements ConnectorRequired = FixedRequirements.RequiredOnSystem;

		/// <summary>Gets the highest rate an input or output can be sampled at.</summary>
		public static int MaximumAllowedRate => ChannelRequirement.MaximumAllowedRate;

		protected IORequirement(FixedRequirements fixedRequirements)
			: base(UsageRestrictions.None, fixedRequirements)
		{
			s_isExclusive.SetValue(this, true);
			s_maximumRate.SetValue(this, int.MaxValue);
			IsRequiredOnSystem = (fixedRequirements & FixedRequirements.RequiredOnSystem) != 0;
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_isExclusive.Read(this, reader);
			s_minimumRate.Read(this, reader);
			s_maximumRate.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_isExclusive.Write(this, writer);
			s_minimumRate.Write(this, writer);
			s_maximumRate.Write(this, writer);
		}

		/// <summary>Gets or sets a value indicating whether the input or output may not be used by anything else.</summary>
		public bool IsExclusive
		{
			get => s_isExclusive.GetValue(this);
			set
			{
				if (IsReadOnly)
					throw new NotEditableException();
				s_isExclusive.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the lowest rate the input or output must support.</summary>
		public int MinimumRate
		{
			get => s_minimumRate.GetValue(this);
			set
			{
				if (IsReadOnly)
					throw new NotEditableException();
				using (GetUndoToken(string.Format(CultureInfo.CurrentCulture, IOResources.SetMinimumRateUndoToken, MinimumRate, value)))
					s_minimumRate.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the highest rate the input or output is used at.</summary>
		public int MaximumRate
		{
			get => s_maximumRate.GetValue(this);
			set
			{
				if (IsReadOnly)
					throw new NotEditableException();
				using (GetUndoToken(string.Format(CultureInfo.CurrentCulture, IOResources.SetMaximumRateUndoToken, MaximumRate, value)))
					s_maximumRate.SetValue(this, value);
			}
		}

		/// <summary>Gets the highest rate the input or output can be initialized at.</summary>
		protected virtual int MaximumInitializationRate => Setup.DeviceParameters.MaximumSystemRate;
	}
}
