using System;
using System.ComponentModel;
using DordaVio.Toolset.Setups.Channels;
// *****************************************************************
namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// Interface for a multiplexed sequence element.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface IMultiplexSequence
		: IPacketContentContainer, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IEditable
	{
		/// <summary>
		/// Gets the serial sequence with the device identifiers.
		/// </summary>
		SequenceIdentifierCollection Identifiers { get; }
	}
}
