using System;
using System.IO;
using System.Linq;

// This file defines the protocol-specific datatypes and constants to be used in conjunction with the TFTP protocol.
// See RFC 1350-The TFTP Protocol (Revision-2) for more information on the protocol.
namespace DordaVio.CodeLoading
{
	/// <summary>
	/// Enumeration of TFTP protocol OPCODEs for messages.
	/// </summary>
	internal enum TftpOpcode : int
	{
		/// <summary>
		/// Read request, for reading a file from the server.
		/// </summary>
		ReadRequest = 1,
		/// <summary>
		/// Write request, for writing a file to the server.
		/// </summary>
		WriteRequest = 2,
		/// <summary>
		/// Data block.
		/// </summary>
		Data = 3,
		/// <summary>
		/// Acknowledge message.
		/// </summary>
		Ack = 4,
		/// <summary>
		/// Error message.
		/// </summary>
		Error = 5,
		/// <summary>
		/// Option acknowledgement.
		/// </summary>
		OptionAck = 6
	}

	/// <summary>
	/// A TFTP error code representing some issue with an in-progress transfer operation.
	/// </summary>
	internal enum TftpErrorCode : int
	{
		/// <summary>
		/// Error message is contained within the message itself.
		/// </summary>
		Undefined = 00,
		/// <summary>
		/// File was not found.
		/// </summary>
		FileNotFound = 01,
		/// <summary>
		/// Access violation.
		/// </summary>
		AccessViolation = 02,
		/// <summary>
		/// Disk full or allocation exceeded.
		/// </summary>
		DiskFullOrAllocationExceeded = 03,
		/// <summary>
		/// Illegal TFTP operation.
		/// </summary>
		IllegalOperation = 04,
		/// <summary>
		/// Unknown transfer ID.
		/// </summary>
		UnknownTransferId = 05,
		/// <summary>
		/// File already exists.
		/// </summary>
		FileAlreadyExists = 06,
		/// <summary>
		/// No such user.
		/// </summary>
		NoSuchUser = 07,
		/// <summary>
		/// Terminate transfer due to option negotiation.
		/// </summary>
		/// <remarks>A server side TFTP option negotiation failure via an ERROR packet, e.g., TSIZE</remarks>
		TerminateTransferDueToOptionNegotiation = 08
	}

	/// <summary>
	/// The transfer mode specified to be used when communicating with the server.
	/// </summary>
	internal enum TftpMode : int
	{
		/// <summary>
		/// Convert the source file to "netascii" TRANSFER-MODE.
		/// </summary>
		netascii = 0,
		/// <summary>
		/// Send the source file as-is.
		/// </summary>
		octet = 1,
		/// <summary>
		/// Obsolete.
		/// </summary>
		mail = 2
	}
}
