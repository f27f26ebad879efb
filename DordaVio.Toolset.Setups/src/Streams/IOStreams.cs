using System;
using System.Collections.Generic;
using System.ComponentModel;
using DordaVio.Toolset.Setups.Channels;
// *****************************************************************
namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// Specifies the direction of an I/O stream.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(StreamsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum IOStreamDirection
	{
		/// <summary>
		/// The I/O stream decodes packets.
		/// </summary>
		Decode,
		/// <summary>
		/// The I/O stream encodes packets.
		/// </summary>
		Encode, 
	}

	/// <summary>
	/// Interface for packet element.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface IPacket
		: IPacketContentContainer, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IEditable,
		Interfaces.IHasComment, Interfaces.IHasLength, Interfaces.IHasRate,
		Interfaces.INameable, Interfaces.IHasName
	{
		/// <summary>
		/// Gets or sets the packet endianness.
		/// </summary>
		Endianness Endianness { get; set; }
		/// <summary>
		/// Occurs after <see cref="Endianness"/> has changed.
		/// </summary>
		event EventHandler EndiannessChanged;

		/// <summary>
		/// Gets the maximum length of the packet.
		/// </summary>
		int MaximumPacketLength { get;}
	}

	/// <summary>
	/// Interface for packet containers.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface IPacketContentContainer
		: ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IEditable
	{
		/// <summary>
		/// Gets the packet contents.
		/// </summary>
		PacketContentCollection Contents { get; }

		/// <summary>
		/// Returns an enumeration of packet contents that match the specified start or stop byte position.
		/// </summary>
		/// <param name="start">The packet start byte.</param>
		/// <param name="length">The packet stop byte length.</param>
		/// <returns>IEnumerable&lt;PacketContent&gt;.</returns>
		IEnumerable<PacketContent> HitTest(int start, int length);
	}

	/// <summary>
	/// Interface for serial packet.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface ISerialPacket
		: IPacket, IPacketContentContainer, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IEditable,
		Interfaces.IHasComment, Interfaces.IHasLength, Interfaces.IHasRate,
		Interfaces.INameable, Interfaces.IHasName
	{
		/// <summary>
		/// Gets the packet identifier.
		/// </summary>
		double Id { get; set; }
		/// <summary>
		/// Occurs after <see cref="Id"/> has changed.
		/// </summary>
		event EventHandler IdChanged;
	}

	/// <summary>
	/// Interface for the streams node.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface IStreamsNode
		: IPersistableSetupNode, ISetupNode, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IDebug,
		Interfaces.IFavorite, Interfaces.IHasName,
		Interfaces.IVisibility<SetupNodeVisibility>, Interfaces.IExportable,
		Interfaces.IImportable
	{
		/// <summary>
		/// Gets the streams defined in the setup node.
		/// </summary>
		IOStreamCollection Streams { get; }

		/// <summary>
		/// Sets the timeout status channel factory method.
		/// </summary>
		/// <param name="factory">The factory.</param>
		void SetTimeoutStatusChannelFactory(object factory);
	}
}
