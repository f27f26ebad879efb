using System;
using System.Linq;

namespace DordaVio.CodeLoading
{
	/// <summary>
	/// Defines a list of status/error codes for return by system calls throughout eLxr.
	/// </summary>
	public enum ChpOsError : int
	{
		/// <summary>
		/// No error.
		/// </summary>
		None							=	0,
		/// <summary>
		/// IEEE error base.
		/// </summary>
		IeeeErrorBase				=	0,
		/// <summary>
		/// Operation not permitted.
		/// </summary>
		NotPermitted				=	1,
		/// <summary>
		/// No such file or directory.
		/// </summary>
		NoEntity						=	2,
		/// <summary>
		/// No such file or directory.
		/// </summary>
		FileDoesNotExist		=	2,
		/// <summary>
		/// No such process.
		/// </summary>
		NoSuchProcess				=	3,
		/// <summary>
		/// Interrupted system call.
		/// </summary>
		InterruptedSystemCall	=	4,
		/// <summary>
		/// I/O error.
		/// </summary>
		IO							=	5,
		/// <summary>
		/// No such device or address.
		/// </summary>
		NoSuchDeviceOrAddress	=	6,
		/// <summary>
		/// Arg list too long.
		/// </summary>
		TooBig						=	7,
		/// <summary>
		/// Exec format error.
		/// </summary>
		NoExecute					=	8,
		/// <summary>
		/// Bad file descriptor.
		/// </summary>
		BadFile						=	9,
		/// <summary>
		/// Resource temporarily unavailable.
		/// </summary>
		ResourceTemporarilyUnavailable	=	11,
		/// <summary>
		/// Out of memory.
		/// </summary>
		OutOfMemory					=	12,
		/// <summary>
		/// Permission denied.
		/// </summary>
		PermissionDenied			=	13,
		/// <summary>
		/// Bad address in system call argument.
		/// </summary>
		BadAddress					=	14,
		/// <summary>
		/// Block device required.
		/// </summary>
		BlockDeviceRequired		=	15,
		/// <summary>
		/// Device or resource busy.
		/// </summary>
		Busy							=	16,
		/// <summary>
		/// File exists.
		/// </summary>
		FileAlreadyExists			=	17,
		/// <summary>
		/// Cross device link
		/// </summary>
		CrossDeviceLink			=	18,
		/// <summary>
		/// No such device.
		/// </summary>
		NoSuchDevice				=	19,
		/// <summary>
		/// Not a directory.
		/// </summary>
		NotADirectory				=	20,
		/// <summary>
		/// Is a directory.
		/// </summary>
		IsADirectory				=	21,
		/// <summary>
		/// Invalid argument.
		/// </summary>
		InvalidArgument			=	22,
		/// <summary>
		/// Too many open files in system.
		/// </summary>
		TooManyFilesOpenInSystem	=	23,
		/// <summary>
		/// Too many open files.
		/// </summary>
		TooManyFilesOpen			=	24,
		/// <summary>
		/// Inappropriate I/O control operation.
		/// </summary>
		InappropriateIOControlOperation	=	25,
		/// <summary>
		/// File too large.
		/// </summary>
		FileSizeExceedsMaximum	=	27,
		/// <summary>
		/// No space left on device.
		/// </summary>
		InsufficientDiskSpace	=	28,
		/// <summary>
		/// Illegal seek.
		/// </summary>
		IllegalSeek					=	29,
		/// <summary>
		/// Read-only file system.
		/// </summary>
		ReadOnlyFileSystem		=	30,
		/// <summary>
		/// Too many links.
		/// </summary>
		TooManyLinks				=	31,
		/// <summary>
		/// Broken pipe.
		/// </summary>
		BrokenPipe					=	32,
		/// <summary>
		/// Math argument out of domain of func.
		/// </summary>
		MathDomainError			=	33,
		/// <summary>
		/// Math result not representable.
		/// </summary>
		OutOfRange					=	34,
		/// <summary>
		/// Address in use.
		/// </summary>
		AddressInUse				=	35,
		/// <summary>
		/// Cannot assign requested address.
		/// </summary>
		AddressNotAvailable		=	36,
		/// <summary>
		/// Address family not supported by protocol.
		/// </summary>
		AddressFamilyNotSupported	=	37,
		/// <summary>
		/// Operation already in progress.
		/// </summary>
		OperationAlreadyInProgress	=	38,
		/// <summary>
		/// Operation canceled.
		/// </summary>
		OperationCanceled			=	40,
		/// <summary>
		/// Software caused connection abort.
		/// </summary>
		ConnectionAborted			=	41,
		/// <summary>
		/// Connection refused.
		/// </summary>
		ConnectionRefused			=	42,
		/// <summary>
		/// Connection reset by peer.
		/// </summary>
		ConnectionResetByPeer	=	43,
		/// <summary>
		/// Resource deadlock avoided.
		/// </summary>
		DeadlockWouldOccur		=	44,
		/// <summary>
		/// Destination address required.
		/// </summary>
		DestinationAddressRequired	=	45,
		/// <summary>
		/// No route to host.
		/// </summary>
		HostUnreachable			=	47,
		/// <summary>
		/// Illegal byte sequence.
		/// </summary>
		IllegalByteSequence	=	48,
		/// <summary>
		/// Operation in progress.
		/// </summary>
		OperationInProcess		=	49,
		/// <summary>
		/// Transport endpoint already connected.
		/// </summary>
		EndpointAlreadyConnected	=	50,
		/// <summary>
		/// Too many symbolic links encountered.
		/// </summary>
		TooManySymbolicLinksEncountered	=	51,
		/// <summary>
		/// Message too long.
		/// </summary>
		MessageTooLarge			=	52,
		/// <summary>
		/// Filename too long.
		/// </summary>
		FileNameTooLong			=	54,
		/// <summary>
		/// Network is down.
		/// </summary>
		NetworkDown					=	55,
		/// <summary>
		/// Network dropped connection on reset.
		/// </summary>
		NetworkReset				=	56,
		/// <summary>
		/// Network is unreachable.
		/// </summary>
		NetworkUnreachable	=	57,
		/// <summary>
		/// No buffer space available.
		/// </summary>
		NoBufferSpaceAvailable	=	58,
		/// <summary>
		/// No data available.
		/// </summary>
		NoData						=	59,
		/// <summary>
		/// No locks available.
		/// </summary>
		NoLocksAvailable			=	60,
		/// <summary>
		/// Protocol not available.
		/// </summary>
		UnrecognizedProtocolOption	=	63,
		/// <summary>
		/// Function not implemented.
		/// </summary>
		FunctionNotImplemented	=	66,
		/// <summary>
		/// Transport endpoint is not connected.
		/// </summary>
		EndpointNotConnected		=	67,
		/// <summary>
		/// Directory not empty.
		/// </summary>
		DirectoryNotEmpty			=	68,
		/// <summary>
		/// Socket operation on non-socket.
		/// </summary>
		NotASocket				=	69,
		/// <summary>
		/// Not supported.
		/// </summary>
		NotSupported				=	70,
		/// <summary>
		/// Operation not supported.
		/// </summary>
		OperationNotSupported	=	71,
		/// <summary>
		/// Value too large to be stored in data type.
		/// </summary>
		Overflow						=	72,
		/// <summary>
		/// Protocol error.
		/// </summary>
		BadProtocol					=	73,
		/// <summary>
		/// Protocol not supported.
		/// </summary>
		ProtocolNotSupported	=	74,
		/// <summary>
		/// Wrong protocol type for socket.
		/// </summary>
		WrongProtocolType		=	75,
		/// <summary>
		/// Connection timed out.
		/// </summary>
		TimedOut						=	78,
		/// <summary>
		/// Operation would block.
		/// </summary>
		WouldBlock				=	79,
		/// <summary>
		/// No message of desired type.
		/// </summary>
		NoUrgentData			=	80,
		/// <summary>
		/// Cannot send after transport endpoint shutdown.
		/// </summary>
		EndpointShutdown			=	81,
		/// <summary>
		/// Socket type not supported.
		/// </summary>
		SocketTypeNotSupported	=	82,
		/// <summary>
		/// Too many references: cannot splice.
		/// </summary>
		TooManyReferences			=	83,
		/// <summary>
		/// eLxr error base.
		/// </summary>
		ChpErrorBase				=	100,
		/// <summary>
		/// Mailbox receive timed out.
		/// </summary>
		OperationTimedOut		=	100,
		/// <summary>
		/// Mailbox not created yet.
		/// </summary>
		MailboxNotPresent			=	101,
		/// <summary>
		/// Duplicate serialized service.
		/// </summary>
		DuplicateService			=	102,
		/// <summary>
		/// Too many named semaphores present.
		/// </summary>
		TooManySemaphores			=	103,
		/// <summary>
		/// The specified function is not supported by the system.
		/// </summary>
		FunctionNotSupported		=	104,
		/// <summary>
		/// Invalid remote destination address.
		/// </summary>
		InvalidDestinationAddress	=	105,
		/// <summary>
		/// Invalid foreign application handle.
		/// </summary>
		InvalidApplication		=	106,
		/// <summary>
		/// eLxr kernel version not supported by OS or device driver.
		/// </summary>
		InvalidVersion				=	107,
		/// <summary>
		/// The specified flash sector is not present.
		/// </summary>
		SectorNotPresent			=	108,
		/// <summary>
		/// The specified compression algorithm is not supported.
		/// </summary>
		UnknownCompressionAlgorithm	=	109,
		/// <summary>
		/// The kernel terminated because a process with the critical flag
		/// (PROCESS_FLAG_CRITICAL) was terminated. This will also include
		/// kernel fatal "breach of contract" errors.
		/// </summary>
		ProcessIsCritical			=	111,
		/// <summary>
		/// The requested process did not have critical flag set.
		/// </summary>
		ProcessIsNotCritical		=	112,
		/// <summary>
		/// No process was on the specified queue.
		/// </summary>
		NoProcessOnQueue			=	113,
		/// <summary>
		/// The process state passed is invalid.
		/// </summary>
		InvalidProcessState		=	114,
		/// <summary>
		/// The process type specified is not valid.
		/// </summary>
		InvalidProcessType		=	115,
		/// <summary>
		/// The channel or channels specified are already active.
		/// </summary>
		ChannelExists				=	116,
		/// <summary>
		/// The specified channel was null or unallocated.
		/// </summary>
		UnusedChannel				=	117,
		/// <summary>
		/// The specified object is in or should be changed to STOP state.
		/// </summary>
		Stop							=	118,
		/// <summary>
		/// The specified object is in or should be changed to RESET state.
		/// </summary>
		Reset							=	119,
		/// <summary>
		/// The system has no current date/time information.
		/// </summary>
		NoSystemTime				=	120,
		/// <summary>
		/// The FIFO at the given device/filename is already used as a FIFO.
		/// </summary>
		IsAPipe						=	121,
		/// <summary>
		/// The file system at the given device/filename is already mounted as a FAT12/16.
		/// </summary>
		AlreadyMounted				=	122,
		/// <summary>
		/// The file system at the given device/filename is not mounted.
		/// </summary>
		NotMounted					=	123,
		/// <summary>
		/// The number of bytes read exceeds the send buffer capacity.
		/// </summary>
		TooMushDataRead			=	124,
		/// <summary>
		/// The operating system was unable to lock the specified inode.
		/// </summary>
		INodeLocked					=	125,
		/// <summary>
		/// The data supplied in the object contained incompatible data.
		/// </summary>
		InvalidObjectState		=	126,
		/// <summary>
		/// The state data supplied in an exported object was determined to be unsupported by the current system.
		/// </summary>
		OperationUnsupported		=	127,
		/// <summary>
		/// The specified distribution type is not supported.
		/// </summary>
		BadParameter				=	128,
		/// <summary>
		/// The specified distribution type is not supported.
		/// </summary>
		InvalidFileType					=	129,
		/// <summary>
		/// CD Not present in the drive.
		/// </summary>
		NoDiskPresent				=	200,
		/// <summary>
		/// CD not spinning.
		/// </summary>
		DiskNotReady				=	201,
		/// <summary>
		/// Unknown disk type.
		/// </summary>
		DiskNotSupported			=	202,
		/// <summary>
		/// General hardware error.
		/// </summary>
		DiskHardwareError			=	203,
		/// <summary>
		/// General disk error.
		/// </summary>
		DiskError					=	204,
		/// <summary>
		/// The disk is blank.
		/// </summary>
		DiskBlank					=	205,
		/// <summary>
		/// The disk is write protected.
		/// </summary>
		DiskWriteProtected			=	206,
		/// <summary>
		/// The disk is out of space.
		/// </summary>
		DiskInvalidCapacity			=	207,
		/// <summary>
		/// The written data could not be verified.
		/// </summary>
		DiskVerificationFailure		=	209,
		/// <summary>
		/// Slave device not acknowledging.
		/// </summary>
		SlaveNotAcknowledging	=	250,
		/// <summary>
		/// Bus arbitration failure.
		/// </summary>
		ArbitrationFailure		=	251,
		/// <summary>
		/// General I2C bus failure.
		/// </summary>
		BusFailure					=	252,
		/// <summary>
		/// The specified CAN object does not exist.
		/// </summary>
		NoCANObject					=	300,
		/// <summary>
		/// CAN extended frames not supported.
		/// </summary>
		NoExtendedCAN				=	301,
		/// <summary>
		/// No CAN object with the given config.
		/// </summary>
		NoCAN							=	302,
		/// <summary>
		/// Object identifier greater than the maximum range of a 29-bit unsigned integer or not supported by the CAN controller.
		/// </summary>
		BadObjectIdentifier		=	303,
		/// <summary>
		/// The mailbox ID number given is greater than the maximum mailbox ID of the device used.
		/// </summary>
		BadMailbox					=	304,
		/// <summary>
		/// The message direction does not match the mailbox direction.
		/// </summary>
		BadDirection				=	305,
		/// <summary>
		/// Data length is invalid.
		/// </summary>
		BadLength					=	306,
		/// <summary>
		/// Bad config options.
		/// </summary>
		BadOptions					=	307,
		/// <summary>
		/// The ID exists in a different mailbox.
		/// </summary>
		CANIdentifierInUse		=	308,
		/// <summary>
		/// No more free message objects.
		/// </summary>
		MessageObjectInUse		=	309,
		/// <summary>
		/// The specified bit speed is not available.
		/// </summary>
		NoBitrate					=	310,
		/// <summary>
		/// Specified serial number array exceeds the MAX_SERIAL_NUMBER_LENGTH (64).
		/// </summary>
		InvalidSerialNumber		=	320,
		/// <summary>
		/// Specified serial number array exceeds the MAX_SERIAL_STRING_LENGTH (64).
		/// </summary>
		InvalidMetadataName			=	321,
		/// <summary>
		/// Major base for error codes whereby any errors with value >= 32768 are
		/// fatal in nature and impacts the entire system in some way.
		/// </summary>
		FatalErrorBase				=	32768,
		/// <summary>
		/// An invalid token was passed to the kernel.
		/// </summary>
		InvalidToken					=	32768,
		/// <summary>
		/// An unknown system call was specified to the kernel.
		/// </summary>
		UnknownSystemCall			=	32769,
		/// <summary>
		/// The heap is either not yet initialized or out of memory.
		/// </summary>
		NoObjectMemory				=	32770,
		/// <summary>
		/// The stack size is invalid.
		/// </summary>
		InvalidStackSize			=	32771,
		/// <summary>
		/// The requested sleep time was invalid.
		/// </summary>
		InvalidSleepTime			=	32772,
		/// <summary>
		/// The specified memory address is not valid.
		/// </summary>
		InvalidMemoryAddress		=	32773,
		/// <summary>
		/// The specified memory address is protected.
		/// </summary>
		MemoryAddressProtected	=	32774,
		/// <summary>
		/// The requested operation would overflow out of the maximum memory pool space.
		/// </summary>
		MemoryOverflow				=	32775,
		/// <summary>
		/// There was an attempt to create a memory pool that is too small to hold its internal data..
		/// </summary>
		MemoryPoolTooSmall		=	32776,
		/// <summary>
		/// When switching stacks, the old stack contained garbage.
		/// </summary>
		StackOverflow				=	32777,
		/// <summary>
		/// A null pointer was unexpectedly specified.
		/// </summary>
		NullPointer					=	32778,
		/// <summary>
		/// An interrupt vector was specified that is out of bounds.
		/// </summary>
		InvalidInterruptVector	=	32779,
		/// <summary>
		/// The stack pointers or stack context are corrupt.
		/// </summary>
		StackError					=	32780,
		/// <summary>
		/// The device installation name is invalid.
		/// </summary>
		InvalidDeviceInstallationName	=	32781,
		/// <summary>
		/// There are too many services already specified..
		/// </summary>
		ServiceOverflow					=	32782,
		/// <summary>
		/// There was an invalid parameter specified to an API.
		/// </summary>
		InvalidParameter					=	32783,
		/// <summary>
		/// The specified flash sector type is unknown.
		/// </summary>
		UnknownSectorType					=	32784,
		/// <summary>
		/// Creation of a mailbox or semaphore failed.
		/// </summary>
		CreationFailure					=	32785,
		/// <summary>
		/// A PCode instruction was found with an invalid opcode.
		/// </summary>
		UnknownPcode						=	32786,
		/// <summary>
		/// An attempt to create a channel was made with an unknown type.
		/// </summary>
		UnknownChannelType				=	32787,
		/// <summary>
		/// The specified channel is already registered.
		/// </summary>
		ChannelAlreadyRegistered		=	32788,
		/// <summary>
		/// An attempt to create a channel was made with the same name as another channel in the system.
		/// </summary>
		DuplicateChannel					=	32789,
		/// <summary>
		/// An internal error was discovered and an attempt was made to recover from it.
		/// </summary>
		InternalError						=	32790,
		/// <summary>
		/// An internal consistency check failed.
		/// </summary>
		AssertionFailure					=	32791
	}
}
