namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// This enum represents all possible errors (sourced from numerous domains) that are compatible with OSError as 
    /// looked up by OS_ERROR_GetErrorString. In the future we may change the application OS_ERROR_GetErrorString lookup method
    /// and apply the lookup ourselves (and this enum wouldn't be needed), or change it to resolve from an XML or other
    /// data format at runtime so it's up to date with the live OS codestore.
    /// The enumeration constants and the values indicated are from the error.h header file.
    /// </summary>
    public enum OSError
    {
        /// <summary>
        /// No error was sent.
        /// </summary>
        None,
        /// <summary>
        /// The operation succeeded: another name for None.
        /// </summary>
        Success = None,
        /// <summary>
        /// No error: another name for None.
        /// </summary>
        NoError = None,
        /// <summary>
        /// The operation succeeded: another name for None.
        /// </summary>
        OK = None,
        /// <summary>
        /// Common errors
        /// Taken from IEEE 1003.1-1996 standard.
        /// </summary>
        IeeeErrorBase = 0,
        /// <summary>
        /// Operation not permitted; typically an ownership problem.
        /// </summary>
        NotPermitted = 1,
        /// <summary>
        /// No such file or directory
        /// </summary>
        NoEntity = 2,
        /// <summary>
        /// No such file or directory, alias for NOENT.
        /// </summary>
        FileDoesNotExist = 2,
        /// <summary>
        /// No such file (a data set the device does not hold), alias for NOENT.
        /// </summary>
        FileNotFound = 2,
        /// <summary>
        /// The watch list named a channel the device does not have, alias for NOENT.
        /// </summary>
        InvalidChannelId = 2,
        /// <summary>
        /// No such process exists.
        /// </summary>
        NoSuchProcess = 3,
        /// <summary>
        /// A blocking operation was interrupted by a signal.
        /// </summary>
        InterruptedSystemCall = 4,
        /// <summary>
        /// I/O error
        /// </summary>
        IO = 5,
        /// <summary> 
        /// No such device or address exists.
        /// </summary>
        NoSuchDeviceOrAddress = 6,
        /// <summary>
        /// Argument list exceeded limits.
        /// </summary>
        TooBig = 7,
        /// <summary>
        /// Specified process not executable.
        /// </summary>
        NoExecute = 8,
        /// <summary>
        /// Invalid file descriptor.
        /// </summary>
        BadFile = 9,
        /// <summary>
        /// Operation would block, or a resource shortage exists.
        /// </summary>
        ResourceTemporarilyUnavailable = 11,
        /// <summary>
        /// Cannot obtain sufficient memory to complete the operation.
        /// </summary>
        OutOfMemory = 12,
        /// <summary>
        /// User does not have sufficient permission to complete the operation.
        /// </summary>
        PermissionDenied = 13,
        /// <summary>
        /// Access to a watched channel is not permitted, alias for PermissionDenied.
        /// </summary>
        WatchDataPermissionDenied = 13,
        /// <summary>
        /// Invalid address for operation.
        /// </summary>
        BadAddress = 14,
        /// <summary>
        /// Block device required.
        /// </summary>
        BlockDeviceRequired = 15,
        /// <summary>
        /// Resource busy.
        /// </summary>
        Busy = 16,
        /// <summary>
        /// The device is busy, alias for Busy.
        /// </summary>
        DeviceBusy = 16,
        /// <summary>
        /// File system object already exists.
        /// </summary>
        FileAlreadyExists = 17,
        /// <summary>
        /// Non-existent cross-device link.
        /// </summary>
        CrossDeviceLink = 18,
        /// <summary>
        /// Non-existent device.
        /// </summary>
        NoSuchDevice = 19,
        /// <summary>
        /// Path does not refer to a directory.
        /// </summary>
        NotADirectory = 20,
        /// <summary>
        /// Operation not applicable on a directory.
        /// </summary>
        IsADirectory = 21,
        /// <summary>
        /// Invalid argument for the operation.
        /// </summary>
        InvalidArgument = 22,
        /// <summary>
        /// File system state information table is full.
        /// </summary>
        TooManyFilesOpenInSystem = 23,
        /// <summary>
        /// Out of file descriptors.
        /// </summary>
        TooManyFilesOpen = 24,
        /// <summary>
        /// Occurs when, for example, applying ioctl to non-existent port.
        /// </summary>
        InappropriateIOControlOperation = 25,
        /// <summary>
        /// File size exceeded limits.
        /// </summary>
        FileSizeExceedsMaximum = 27,
        /// <summary>
        /// Insufficient space available on disk.
        /// </summary>
        InsufficientDiskSpace = 28,
        /// <summary>
        /// Invalid file position for operation; file not seekable.
        /// </summary>
        IllegalSeek = 29,
        /// <summary>
        /// Write access requested on a read-only file system.
        /// </summary>
        ReadOnlyFileSystem = 30,
        /// <summary>
        /// Too many links.
        /// </summary>
        TooManyLinks = 31,
        /// <summary>
        /// A write was attempted to a pipe with no reader.
        /// </summary>
        BrokenPipe = 32,
        /// <summary>
        /// The input to a function is outside of its domain.
        /// </summary>
        MathDomainError = 33,
        /// <summary>
        /// The output from a function is outside the range of representable values.
        /// </summary>
        OutOfRange = 34,
        /// <summary>
        /// The address is in use.
        /// </summary>
        AddressInUse = 35,
        /// <summary>
        /// Address is not available.
        /// </summary>
        AddressNotAvailable = 36,
        /// <summary>
        /// The address family is not supported.
        /// </summary>
        AddressFamilyNotSupported = 37,
        /// <summary>
        /// An operation is already in process.
        /// </summary>
        OperationAlreadyInProgress = 38,
        /// <summary>
        /// Operation aborted.
        /// </summary>
        OperationCanceled = 40,
        /// <summary>
        /// Socket connection aborted.
        /// </summary>
        ConnectionAborted = 41,
        /// <summary>
        /// Socket connection refused
        /// </summary>
        ConnectionRefused = 42,
        /// <summary>
        /// Socket connection reset
        /// </summary>
        ConnectionResetByPeer = 43,
        /// <summary>
        /// There is a possibilty that the call could cause a deadlock situation.
        /// </summary>
        DeadlockWouldOccur = 44,
        /// <summary>
        /// Destination address required.
        /// </summary>
        DestinationAddressRequired = 45,
        /// <summary>
        /// The host is unreachable or maybe unavailable.
        /// </summary>
        HostUnreachable = 47,
        /// <summary>
        /// Input sequence of bytes is not valid for the character set.
        /// </summary>
        IllegalByteSequence = 48,
        /// <summary>
        /// Operation in process.
        /// </summary>
        OperationInProcess = 49,
        /// <summary>
        /// A download is still in process, so it has not completed: alias for OperationInProcess.
        /// </summary>
        DownloadIncomplete = 49,
        /// <summary>
        /// Endpoint already connected.
        /// </summary>
        EndpointAlreadyConnected = 50,
        /// <summary>
        /// Too many indirections when interpreting a symbolic link.
        /// </summary>
        TooManySymbolicLinksEncountered = 51,
        /// <summary>
        /// Message larger than implementation can accept.
        /// </summary>
        MessageTooLarge = 52,
        /// <summary>
        /// File name too long.
        /// </summary>
        FileNameTooLong = 54,
        /// <summary>
        /// Network is down.
        /// </summary>
        NetworkDown = 55,
        /// <summary>
        /// Connection aborted by the network.
        /// </summary>
        NetworkReset = 56,
        /// <summary>
        /// Network unreachable.
        /// </summary>
        NetworkUnreachable = 57,
        /// <summary>
        /// Insufficient buffer space is available.
        /// </summary>
        NoBufferSpaceAvailable = 58,
        /// <summary>
        /// No message is available on the stream head read.
        /// </summary>
        NoData = 59,
        /// <summary>
        /// No data is available, alias for NoData.
        /// </summary>
        NoDataAvailable = 59,
        /// <summary>
        /// No locks available.
        /// </summary>
        NoLocksAvailable = 60,
        /// <summary>
        /// Socket option not recognized.
        /// </summary>
        UnrecognizedProtocolOption = 63,
        /// <summary>
        /// Function not implemented.
        /// </summary>
        FunctionNotImplemented = 66,
        /// <summary>
        /// Endpoint not connected, or its peer has shut down.
        /// </summary>
        EndpointNotConnected = 67,
        /// <summary>
        /// Directory not empty.
        /// </summary>
        DirectoryNotEmpty = 68,
        /// <summary>
        /// File descriptor does not refer to a socket.
        /// </summary>
        NotASocket = 69,
        /// <summary>
        /// Operation not supported.
        /// </summary>
        NotSupported = 70,
        /// <summary>
        /// Operation not supported.
        /// </summary>
        OperationNotSupported = 71,
        /// <summary>
        /// Value too large to be stored in data type.
        /// </summary>
        Overflow = 72,
        /// <summary>
        /// Protocol error.
        /// </summary>
        BadProtocol = 73,
        /// <summary>
        /// Protocol not supported.
        /// </summary>
        ProtocolNotSupported = 74,
        /// <summary>
        /// Protocol wrong type for socket.
        /// </summary>
        WrongProtocolType = 75,
        /// <summary>
        /// Operation timed out.
        /// </summary>
        TimedOut = 78,
        /// <summary>
        /// Operation would block, may be returned on non-blocking socket if no data is available to be read.
        /// </summary>
        WouldBlock = 79,
        /// <summary>
        /// No urgent data available.
        /// </summary>
        NoUrgentData = 80,
        /// <summary>
        /// Can't send after the socket has been shut down.
        /// </summary>
        EndpointShutdown = 81,
        /// <summary>
        /// Socket type not supported.
        /// </summary>
        SocketTypeNotSupported = 82,
        /// <summary>
        /// Transport endpoint had shutdown and sent disconnect
        /// </summary>
        TooManyReferences = 83,

        /// <summary>
        /// ChpCore errors
        /// </summary>
        ChpErrorBase = 100,
        /// <summary>
        /// A timeout occurred during mailbox read or write call
        /// </summary>
        OperationTimedOut = ChpErrorBase + 0,
        /// <summary>
        /// The specified mailbox does not exist
        /// </summary>
        MailboxNotPresent = ChpErrorBase + 1,
        /// <summary>
        /// Tried to register service with existing ID
        /// </summary>
        DuplicateService = ChpErrorBase + 2,
        /// <summary>
        /// Tried to create too many semaphores
        /// </summary>
        TooManySemaphores = ChpErrorBase + 3,
        /// <summary>
        /// Function not supported
        /// </summary>
        FunctionNotSupported = ChpErrorBase + 4,
        /// <summary>
        /// Message send to destination host not specified in IP address lookup
        /// </summary>
        InvalidDestinationAddress = ChpErrorBase + 5,
        /// <summary>
        /// Invalid Application target
        /// </summary>
        InvalidApplication = ChpErrorBase + 6,
        /// <summary>
        /// Invalid version
        /// </summary>
        InvalidVersion = ChpErrorBase + 7,
        /// <summary>
        /// Attempting to compile project sections from incompatible application
        /// </summary>
        SectorNotPresent = ChpErrorBase + 8,
        /// <summary>
        /// Attempting access sector as compressed when it is uncompressed or support limited to particular compression algorithms.
        /// </summary>
        UnknownCompressionAlgorithm = ChpErrorBase + 9,
        /// <summary>
        /// Cannot terminate critical processes 
        /// </summary>
        ProcessIsCritical = ChpErrorBase + 11,
        /// <summary>
        /// The system task cannot be un-critical
        /// </summary>
        ProcessIsNotCritical = ChpErrorBase + 12,
        /// <summary>
        /// There are no processes to get from the queue
        /// </summary>
        NoProcessOnQueue = ChpErrorBase + 13,
        /// <summary>
        /// Process state is invalid
        /// </summary>
        InvalidProcessState = ChpErrorBase + 14,
        /// <summary>
        /// Invalid process, tried to create zombie process
        /// </summary>
        InvalidProcessType = ChpErrorBase + 15,
        /// <summary>
        /// A receive channel is already established using that TAG
        /// </summary>
        ChannelExists = ChpErrorBase + 16,
        /// <summary>
        /// Tried to do a close on a channel that is already unused 
        /// </summary>
        UnusedChannel = ChpErrorBase + 17,
        /// <summary>
        /// Not an error. Triggered by a stop channel packet.
        /// </summary>
        Stop = ChpErrorBase + 18,
        /// <summary>
        /// Not an error.  Triggered by a reset channel packet.
        /// </summary>
        Reset = ChpErrorBase + 19,
        /// <summary>
        /// System time was not found and could not be initialised.
        /// </summary>
        NoSystemTime = ChpErrorBase + 20,
        /// <summary>
        /// Attempt to seek or set socket options on pipe type object.
        /// </summary>
        IsAPipe = ChpErrorBase + 21,
        /// <summary>
        /// File system already mounted
        /// </summary>
        AlreadyMounted = ChpErrorBase + 22,
        /// <summary>
        /// Cannot access this device before mounting it.
        /// </summary>
        NotMounted = ChpErrorBase + 23,
        /// <summary>
        /// Attempt to read more data than the receive buffer passed to the call for receiving.
        /// </summary>
        TooMushDataRead = ChpErrorBase + 24,
        /// <summary>
        /// EFS node locked by some other extent manager
        /// </summary>
        INodeLocked = ChpErrorBase + 25,
        /// <summary>
        /// Attempt to read beyond a semaphore/empty condition, or open/close beyond the opened/closed state etc
        /// </summary>
        InvalidObjectState = ChpErrorBase + 26,
        /// <summary>
        /// Subsystem returned an error that this operation is not supported for the provided combination of parameters. Eg. trying to write data when socketOSOPT_CONNECT is already set.
        /// </summary>
        OperationUnsupported = ChpErrorBase + 27,
        /// <summary>
        /// BadParameter associated with an invalid value passed to a call. Eg. Messages which are too big, Zero timeouts in relative nSECS timeout parameters, Invalid buffer size or socket options etc
        /// </summary>
        BadParameter = ChpErrorBase + 28,
        /// <summary>
        /// FLASH file system FF_OPEN_FIXED applied to COPPS file.
        /// </summary>
        InvalidFileType = ChpErrorBase + 29,
        /// <summary>
        /// Returned when some error code not in the ranges above has been seen in device drivers.
        /// </summary>
        DiskHardwareFault = ChpErrorBase + 30,
        /// <summary>
        /// General purpose mass storage errors 
        /// </summary>
        NoDiskPresent = ChpErrorBase + 100,
        /// <summary>
        /// Disk not ready for operation.
        /// </summary>
        DiskNotReady = ChpErrorBase + 101,
        /// <summary>
        /// MSC device not supported. Probable cause is a media which is different from the type expected by the MSC device instance.
        /// </summary>
        DiskNotSupported = ChpErrorBase + 102,
        /// <summary>
        /// Fault in MSC hardware.
        /// </summary>
        DiskHardwareError = ChpErrorBase + 103,
        /// <summary>
        /// Recognised MSC device, but request failed.
        /// </summary>
        DiskError = ChpErrorBase + 104,
        /// <summary>
        /// A blank disk was presented.
        /// </summary>
        DiskBlank = ChpErrorBase + 105,
        /// <summary>
        /// Disk has been mounted in write-protect mode.
        /// </summary>
        DiskWriteProtected = ChpErrorBase + 106,
        /// <summary>
        /// Disk has an invalid sector size or count.
        /// </summary>
        DiskInvalidCapacity = ChpErrorBase + 107,
        /// <summary>
        /// A verification check failed.
        /// </summary>
        DiskVerificationFailure = ChpErrorBase + 109,

        /// <summary>
        /// CANBUS errors
        /// </summary>
        SlaveNotAcknowledging = 250,
        /// <summary>
        /// The CANBUS codes are written as literals rather than as offsets from a base, so each one
        /// must be set by hand to its header value. The group covers 250 to 252, and the next named
        /// code is 300. A member added here without a value would take the previous value plus one.
        /// </summary>
        ArbitrationFailure = 251,
        /// <summary>
        /// BusFailure is 252, the last bus-level code before the jump to 300. A raw code between
        /// 253 and 299 has no name here. Casting it to OSError still succeeds, but Enum.IsDefined
        /// returns false and ToString yields the digits rather than a name.
        /// </summary>
        BusFailure = 252,

        /// <summary>
        /// No CAN object available for specified mailbox
        /// </summary>
        NoCANObject = 300,
        /// <summary>
        /// Invalid use of extended CAN message
        /// </summary>
        NoExtendedCAN = 301,
        /// <summary>
        /// NoCAN is 302, between NoExtendedCAN (301) and BadObjectIdentifier (303). The run from
        /// 300 to 310 has no gaps, so a code added to it needs a value not already taken. C#
        /// accepts duplicate enum values silently, and the two names would then be
        /// indistinguishable at run time.
        /// </summary>
        NoCAN = 302,
        /// <summary>
        /// The number, not the name, ties this member to its code in the header. Renaming keeps the
        /// value, while renumbering breaks the match with whatever the device reports.
        /// </summary>
        BadObjectIdentifier = 303,
        /// <summary>
        /// Requested mailbox is not possible with configured objects and mask
        /// </summary>
        BadMailbox = 304,
        /// <summary>
        /// etCAN_mCAN_Create was called with an invalid flag combination
        /// </summary>
        BadDirection = 305,
        /// <summary>
        /// CAN messages must be either 4 or 8 bytes long
        /// </summary>
        BadLength = 306,
        /// <summary>
        /// Invalid or unsupported mBuS creation Options specified.
        /// </summary>
        BadOptions = 307,
        /// <summary>
        /// Attempt to re-use a currently installed CAN receive Identifier
        /// </summary>
        CANIdentifierInUse = 308,
        /// <summary>
        /// MessageObjectInUse (309) and NoBitrate (310) close the CAN mailbox group that began at
        /// 300. Every member in this block carries an explicit value, so reordering lines here
        /// changes no value.
        /// </summary>
        MessageObjectInUse = 309,
        /// <summary>
        /// NoBitrate is 310, the highest CAN-group code. The next pair starts at 320, leaving 311
        /// to 319 unnamed. Such a code converts to OSError without error but prints as a number.
        /// </summary>
        NoBitrate = 310,

        /// <summary>
        /// InvalidSerialNumber (320) and InvalidMetadataName (321) are literals outside any
        /// base-offset group. The explicit value matters because the member before is NoBitrate
        /// (310), so without it this member would silently become 311.
        /// </summary>
        InvalidSerialNumber = 320,
        /// <summary>
        /// InvalidMetadataName must stay 321, one above InvalidSerialNumber. The next value in the
        /// enum is FatalErrorBase at 32768, so every code from 322 to 32767 has no name.
        /// </summary>
        InvalidMetadataName = 321,

        /// <summary>
        /// Fatal OS errors
        /// </summary>
        FatalErrorBase = 32768,
        /// <summary>
        /// The token is not a known token value.
        /// </summary>
        InvalidToken = FatalErrorBase + 0,
        /// <summary>
        /// Unrecognised SF_ system call number passed to SYSFN_Call. No changes made to pvpInfo block.
        /// </summary>
        UnknownSystemCall = FatalErrorBase + 1,
        /// <summary>
        /// The system call failed due to the lack of memory to create or duplicate control blocks.
        /// </summary>
        NoObjectMemory = FatalErrorBase + 2,
        /// <summary>
        /// The stack size specified for the new process was not a power of 2, or zero. Task not created.
        /// </summary>
        InvalidStackSize = FatalErrorBase + 3,
        /// <summary>
        /// Sleep time was zero. This would cause a starvation condition in the scheduler. Forced unscheduled.
        /// </summary>
        InvalidSleepTime = FatalErrorBase + 4,
        /// <summary>
        /// A write was attempted to the addressable region 0-128k. This is the system reserved space. 
        /// </summary>
        InvalidMemoryAddress = FatalErrorBase + 5,
        /// <summary>
        /// WSU for user mode code has been enabled, and an attempt was made to read or write into the address range from 0x0000 - 0xFFFF.
        /// </summary>
        MemoryAddressProtected = FatalErrorBase + 6,
        /// <summary>
        /// An overflow was detected in the MPU. This means that the write strobes seen by the MPU were not accepted by either the external memory, or any on-chip peripherals. Stop Process Called.
        /// </summary>
        MemoryOverflow = FatalErrorBase + 7,
        /// <summary>
        /// The memory pool for etTASK_DYNAMIC allocation is too small
        /// </summary>
        MemoryPoolTooSmall = FatalErrorBase + 8,
        /// <summary>
        /// The return address found in the task's SP was not the same as that expected by the prologue of the task function. This is seen as a Hard Fail. A System Stack Overflow will always be seen as a TASK Stack Overflow, rather than SYSTEM Stack Overflow by this check. Stop task called.
        /// </summary>
        StackOverflow = FatalErrorBase + 9,
        /// <summary>
        /// 0 is not a valid pointer
        /// </summary>
        NullPointer = FatalErrorBase + 10,
        /// <summary>
        /// Invalid interrupt vector number.
        /// </summary>
        InvalidInterruptVector = FatalErrorBase + 11,
        /// <summary>
        /// Unstack error. Decrementing the task stack, (Pushing things onto the stack), but another processes supposedly running besides it has unstacked something! Incrementing the task stack (Popping things off of the stack), but another processes supposedly sleeping besides it has unstacked something!
        /// </summary>
        StackError = FatalErrorBase + 12,
        /// <summary>
        /// Invalid device installation name
        /// </summary>
        InvalidDeviceInstallationName = FatalErrorBase + 13,
        /// <summary>
        /// An attempt to install more services than the limit severely limits the services available
        /// </summary>
        ServiceOverflow = FatalErrorBase + 14,
        /// <summary>
        /// An invalid parameter was passed to a function. Stack trace should indicate the exact function.
        /// </summary>
        InvalidParameter = FatalErrorBase + 15,
        /// <summary>
        /// A type of sector was encountered that was not expected.
        /// </summary>
        UnknownSectorType = FatalErrorBase + 16,
        /// <summary>
        /// An unrecoverable error occurred during creation.
        /// </summary>
        CreationFailure = FatalErrorBase + 17,
        /// <summary>
        /// An attempt was made to register a PCODE that has the same number as an existing PCODE.
        /// </summary>
        UnknownPcode = FatalErrorBase + 18,
        /// <summary>
        /// Invalid channel type
        /// </summary>
        UnknownChannelType = FatalErrorBase + 19,
        /// <summary>
        /// Corresponds to an assert on mBus usage, not a call returning an error. The destination
        /// address was specified before mCAN_Create.
        /// </summary>
        ChannelAlreadyRegistered = FatalErrorBase + 20,
        /// <summary>
        /// The user is trying to create a channel with the same name as another channel on the system.
        /// </summary>
        DuplicateChannel = FatalErrorBase + 21,
        /// <summary>
        /// InternalError is FatalErrorBase + 22, that is 32768 + 22 = 32790. Members written as a
        /// base plus an offset all move if the base is renumbered, so changing FatalErrorBase or
        /// ChpErrorBase shifts every derived code away from its header value. FatalErrorBase and
        /// InvalidToken are both 32768, just as ChpErrorBase and OperationTimedOut are both 100, so
        /// the base names are aliases rather than separate codes.
        /// </summary>
        InternalError = FatalErrorBase + 22,
        /// <summary>
        /// AssertionFailure is 32768 + 23 = 32791, the largest value in the enum, and it fits
        /// easily in the default int underlying type. Several names share a value: None and
        /// IeeeErrorBase are both 0, NoEntity and FileDoesNotExist are both 2, and each base equals
        /// its first member. For such a value, ToString may return either name. A switch also
        /// cannot list two aliases as separate case labels, because the compiler rejects them as
        /// duplicate cases.
        /// </summary>
        AssertionFailure = FatalErrorBase + 23,
    }
}
