using System;

namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// Specifies the packet content types.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(StreamsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum PacketContentType
	{
		/// <summary>
		/// The content is a channel at a known bit position.
		/// </summary>
		Channel,
		/// <summary>
		/// The content is a channel split on distinct bit fields.
		/// </summary>
		BitFieldChannel,
		/// <summary>
		/// The content is a push button group.
		/// </summary>
		PushButtonGroup,
		/// <summary>
		/// The content is an analog voltage input.
		/// </summary>
		AnalogVoltageInput,
		/// <summary>
		/// The content is a digital level input.
		/// </summary>
		DigitalLevelInput,
		/// <summary>
		/// The content holds the multiplexing identifier.
		/// </summary>
		MultiplexIdentifier,
		/// <summary>
		/// The apcket content is a multiplexed region.
		/// </summary>
		MultiplexedRegion
	}

	/// <summary>
	/// Specifies the behavior for values to use when a timeout triggers.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(StreamsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum TimeoutBehavior
	{
		/// <summary>
		/// Hold the current values (last value received)
		/// </summary>
		Hold,
		/// <summary>
		/// Reset to default values.
		/// </summary>
		ResetToDefault
	}
}
