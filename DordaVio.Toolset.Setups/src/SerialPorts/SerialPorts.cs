using System;
using System.ComponentModel;

namespace DordaVio.Toolset.Setups.SerialPorts
{
	/// <summary>
	/// Specifies the number of bits used to represent data on a serial port.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	public enum SerialPortDataBitCount
	{
		/// <summary>
		/// Represents six data bits in a byte
		/// </summary>
		[Description("6")]
		SixDataBits,

		/// <summary>
		/// Represents seven data bits in a byte
		/// </summary>
		[Description("7")]
		SevenDataBits,

		/// <summary>
		/// Represents eight data bits in a byte
		/// </summary>
		[Description("8")]
		EightDataBits
	}

	/// <summary>
	/// Specifies the direction of a serial port data item.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum SerialPortDataDirection
	{
		/// <summary>
		/// Get from serial port.
		/// </summary>
		Receive,
		/// <summary>
		/// Send to serial port.
		/// </summary>
		Transmit
	}

	/// <summary>
	/// Specifies the type of a serial port.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum SerialPortInterface
	{
		/// <summary>
		/// Specifies this is an RS232 port
		/// </summary>
		RS232,

		/// <summary>
		/// Specifies this is an RS422 port
		/// </summary>
		RS422,

		/// <summary>
		/// Specifies this is an RS422 port inverted
		/// </summary>
		InvertedRS422
	}
	
	/// <summary>
	/// Indicates the parity-checking protocol.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	public enum SerialPortParity
	{
		/// <summary>
		/// No parity check occurs
		/// </summary>
		None,
		/// <summary>
		/// Sets the parity bit to 1
		/// </summary>
		Mark,
		/// <summary>
		/// Sets the parity bit to 0
		/// </summary>
		Space,
		/// <summary>
		/// Sets the parity bit so that the data byte has an even number of bits
		/// </summary>
		Even,
		/// <summary>
		/// Sets the parity bit so that the data byte has an odd number of bits
		/// </summary>
		Odd
	}
	
	/// <summary>
	/// Specifies the number of stop bits that are used.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum SerialPortStopPeriodDuration
	{
		/// <summary>
		/// One stop bit is used, clock division: 2
		/// </summary>
		[Description("1")]
		OneStopBit,

		/// <summary>
		/// Two stop bits are used, clock division: 1
		/// </summary>
		[Description("2")]
		TwoStopBits
	}
	
	/// <summary>
	/// Indicates what the port drive RT
	/// </summary>
	[EnumResourceManagerForLabels(typeof(SerialPortsResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum SerialPortTermination
	{
		/// <summary>
		/// Port termination is configurable.
		/// </summary>
		Configurable,

		/// <summary>
		/// Port bus is terminated with load resistors.
		/// </summary>
		Terminated,
		
		/// <summary>
		/// Port bus is not terminated, not using load resistors.
		/// </summary>
		Unterminated
	}
}
