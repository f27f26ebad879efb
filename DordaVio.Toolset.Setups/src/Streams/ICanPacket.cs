using System;
using DordaVio.Toolset.Setups.Channels;
// *****************************************************************
namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// Specifies the bit numbering of a CAN packet.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[EnumResourceManagerForLabels(typeof(StreamsResources))]
	public enum CanBitNumbering
	{
		/// <summary>
		/// The bit numbering follows the packet endianness.
		/// </summary>
		FollowsEndianness,
		/// <summary>
		/// The bit numbering follows the OSEK convention.
		/// </summary>
		OSEK
	}

	/// <summary>
	/// Specifies the type of a CAN packet.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(StreamsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum CanPacketType
	{
		/// <summary>
		/// The CAN packet is a standard packet.
		/// </summary>
		Standard,
		/// <summary>
		/// The CAN packet is an extended packet.
		/// </summary>
		Extended
	}

	/// <summary>
	/// Interface for a CAN packet element.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface ICanPacket
		: IPacket, IPacketContentContainer, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IEditable,
		Interfaces.IHasComment, Interfaces.IHasLength, Interfaces.IHasRate,
		Interfaces.INameable, Interfaces.IHasName, Interfaces.IHasTimeout
	{
		/// <summary>
		/// Gets or sets the packet id.
		/// </summary>
		int Id { get; set; }
		/// <summary>
		/// Occurs after <see cref="Id"/> has changed.
		/// </summary>
		event EventHandler IdChanged;

		/// <summary>
		/// Gets or sets the bit numbering mode.
		/// </summary>
		CanBitNumbering BitNumbering { get; set; }
		/// <summary>
		/// Occurs after <see cref="BitNumbering"/> has changed.
		/// </summary>
		event EventHandler BitNumberingChanged;

		/// <summary>
		/// Gets the bit position in timeout channel.
		/// </summary>
		int BitPositionInTimeoutChannel { get; }
		/// <summary>
		/// Occurs after <see cref="BitPositionInTimeoutChannel"/> has changed.
		/// </summary>
		event EventHandler BitPositionInTimeoutChannelChanged;

		/// <summary>
		/// Gets or sets a value indicating if the CAN packet has an explicit timeout.
		/// </summary>
		bool HasExplicitTimeout { get; set; }

		/// <summary>
		/// Gets the overall timeout bit position (for OSEK) that this packet expects.
		/// </summary>
		int OverallBitPosition { get; }
		/// <summary>
		/// Occurs after <see cref="OverallBitPosition"/> has changed.
		/// </summary>
		event EventHandler OverallBitPositionChanged;

		/// <summary>
		/// Gets or sets the packet type.
		/// </summary>
		CanPacketType PacketType { get; set; }
		/// <summary>
		/// Occurs after <see cref="PacketType"/> has changed.
		/// </summary>
		event EventHandler PacketTypeChanged;

		/// <summary>
		/// Gets the timeout status channel.
		/// </summary>
		ChannelKey TimeoutStatusChannel { get; }
		/// <summary>
		/// Gets or sets the name of the timeout status channel.
		/// </summary>
		string TimeoutStatusChannelName { get; set; }
		/// <summary>
		/// Occurs after <see cref="TimeoutStatusChannelName"/> has changed.
		/// </summary>
		event EventHandler TimeoutStatusChannelNameChanged;


		/// <summary>
		/// Updates the timeout status channel length to match timeout.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <param name="updateTimeoutProperties">if set to <c>true</c> [update time base channel properties].</param>
		void SetDefaultTimeout(TimeSpan timeout, bool updateTimeoutProperties);

		/// <summary>
		/// Rebinds the timeout status channel to the given channel, so TimeoutStatusChannel and its
		/// name follow that channel rather than a separately typed name.
		/// BitPositionInTimeoutChannel and OverallBitPosition are read-only and are derived from
		/// this binding together with BitNumbering. When several packets share one status channel,
		/// each packet owns one bit of it. Changing Id, PacketType or BitNumbering can move those
		/// positions, and listeners are told through the matching change events. SetDefaultTimeout
		/// is the companion call that resizes the channel to fit a timeout. Callers that replace
		/// the channel should use this method, not TimeoutStatusChannelName, so the key and the bit
		/// positions stay consistent.
		/// </summary>
		void UpdateTimeoutStatusChannel(Channel channel);
	}
}
