using System;
using System.Globalization;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// A load cell input of the device: it gives its bridge output as the millivolts per volt channel named after the input.
	/// </summary>
	[IOElementCategory("{6B1D8C72-3E5F-4A19-9C24-5D7E0F13A8B6}")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class LoadCellInput : Input
	{
		protected LoadCellInput(string name, string description, int minRate, int maxRate)
			: base(name, description, minRate, maxRate)
		{
		}

		public override string TypeName => IOResources.LoadCellInputTypeName;

		protected override ResourceKey CreateResourceKey() => new InputKey(Name);

		/// <summary>Gets the key of the millivolts per volt channel of an input.</summary>
		public static ChannelKey MillivoltsPerVoltKey(InputKey input)
		{
			if (input == null)
				throw new ArgumentNullException(nameof(input));
			return new ChannelKey(InputNames.ConstructMillivoltsPerVoltName(input.Name));
		}
	}

	/// <summary>
	/// A thermocouple input of the device: it gives the thermocouple voltage as the voltage channel named after the
	/// input, and the temperature of its cold junction as its reference temperature channel.
	/// </summary>
	[IOElementCategory("{1F4A9E63-7B2C-4D85-A0E1-6C3B8D52F907}")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class ThermocoupleInput : Input
	{
		protected ThermocoupleInput(string name, string description, int minRate, int maxRate)
			: base(name, description, minRate, maxRate)
		{
		}

		public override string TypeName => IOResources.ThermocoupleInputTypeName;

		protected override ResourceKey CreateResourceKey() => new InputKey(Name);

		/// <summary>Gets the key of the channel of the cold junction temperature.</summary>
		public abstract ChannelKey ReferenceTemperature { get; }

		/// <summary>Gets the key of the voltage channel of an input.</summary>
		public static ChannelKey VoltageKey(InputKey input)
		{
			if (input == null)
				throw new ArgumentNullException(nameof(input));
			return new ChannelKey(InputNames.ConstructVoltageName(input.Name));
		}
	}

	/// <summary>
	/// A requirement for a load cell input.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class LoadCellInputRequirement : IORequirement
	{
		public LoadCellInputRequirement(FixedRequirements fixedRequirements)
			: base(fixedRequirements)
		{
		}

		/// <summary>Gets or sets the key of the required input.</summary>
		public InputKey Key
		{
			get => ResourceKey as InputKey;
			set => ResourceKey = value;
		}

		protected override bool IsOfRequiredType(Resource resource) => resource is LoadCellInput;

		protected override string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotALoadCellInput, resource.Name);
		}
	}

	/// <summary>
	/// A requirement for a thermocouple input.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class ThermocoupleInputRequirement : IORequirement
	{
		public ThermocoupleInputRequirement(FixedRequirements fixedRequirements)
			: base(fixedRequirements)
		{
		}

		/// <summary>Gets or sets the key of the required input.</summary>
		public InputKey Key
		{
			get => ResourceKey as InputKey;
			set => ResourceKey = value;
		}

		protected override bool IsOfRequiredType(Resource resource) => resource is ThermocoupleInput;

		protected override string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotAThermocoupleInput, resource.Name);
		}
	}
}
