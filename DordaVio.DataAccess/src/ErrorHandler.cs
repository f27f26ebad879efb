/*
 * Translates failure HRESULTs returned by the native DataAccess library into managed exceptions
 * that callers can throw. The constants name each recognised code, and GetExceptionForHResult
 * switches on them to pick a message and, for file-version and lock codes, a more specific
 * DataAccessException subclass. Every other recognised code becomes a plain DataAccessException
 * carrying the code in HResult, and unrecognised codes are handed to the framework's interop
 * mapping. OffloadErrorHandler reuses these constants and falls back to this method for codes it
 * does not treat as offload corruption.
 */
using System;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Internal helper class for handling returned HRESULT errors from the native DataAccess library.
	/// </summary>
	class ErrorHandler {
		/// <summary>
		/// Each code is a hex literal above int.MaxValue, so unchecked is needed to let the cast
		/// wrap to a negative int; E_FILEVERSION, for example, becomes -2147483647. The values run
		/// contiguously up to E_IDSCHANGED and then resume at 0x80000030, and a new code must not
		/// repeat an existing value, since the switch below would not compile with two equal case
		/// labels.
		/// </summary>
		internal const int E_FILEVERSION = unchecked((int)0x80000001);
		internal const int E_LOCKTIMEOUT = unchecked((int)0x80000002);
		internal const int E_FILENOTFOUND = unchecked((int)0x80000003);
		internal const int E_NORECORDS = unchecked((int)0x80000004);
		internal const int E_INDEXOUTOFRANGE = unchecked((int)0x80000005);
		internal const int E_UNKNOWNID = unchecked((int)0x80000006);
		internal const int E_READONLYFILE = unchecked((int)0x80000007);
		internal const int E_LOCKED = unchecked((int)0x80000008);
		internal const int E_READERROR = unchecked((int)0x80000009);
		internal const int E_FILEALREADYEXISTS = unchecked((int)0x8000000A);
		internal const int E_ITEMALREADYEXISTS = unchecked((int)0x8000000B);
		internal const int E_ISMATHCHANNEL = unchecked((int)0x8000000C);
		internal const int E_ISPROTECTEDCHANNEL = unchecked((int)0x8000000D);
		internal const int E_BADFILE = unchecked((int)0x8000000E);
		internal const int E_BADFILEVERSION = unchecked((int)0x8000000F);
		internal const int E_WRITEERROR = unchecked((int)0x80000010);
		internal const int E_READERRORAPERIODIC = unchecked((int)0x80000011);
		internal const int E_UNKNOWNCLIPID = unchecked((int)0x80000012);
		internal const int E_LICENSE = unchecked((int)0x80000013);
		internal const int E_NOLICENSE = unchecked((int)0x80000014);
		internal const int E_LICENSEEXPIRED = unchecked((int)0x80000015);
		internal const int E_ISRAWCHANNEL = unchecked((int)0x80000016);
		internal const int E_ISNORMALIZEDCHANNEL = unchecked((int)0x80000017);
		internal const int E_READERROR2 = unchecked((int)0x80000018);
		internal const int E_FILESTREAMERROR = unchecked((int)0x80000019);
		internal const int E_INVALIDOPERATION = unchecked((int)0x8000001A);
		internal const int E_IDSCHANGED = unchecked((int)0x8000001B);
		internal const int E_INVALIDDATATYPE = unchecked((int)0x80000030);
		internal const int E_NOCHANNELS = unchecked((int)0x80000031);
		internal const int E_CHANNELNOTFOUND = unchecked((int)0x80000032);
		internal const int E_NORATES = unchecked((int)0x80000033);
		internal const int E_NODECODER = unchecked((int)0x80000034);
		internal const int E_FORCEDBLOCKBREAK = unchecked((int)0x80000035);
		internal const int E_DATAINCOMPLETE = unchecked((int)0x80000036);
		internal const int E_MEDIANOTFOUND = unchecked((int)0x80000037);
		internal const int E_INSUFFICIENT_DATA_IN_CHANNEL_SAMPLE = unchecked((int)0x80000038);
		internal const int E_DECOMPRESS = unchecked((int)0x80000039);
		internal const int E_UNKNOWN_COMPRESSION_MODE = unchecked((int)0x8000003A);
		internal const int E_CHECKSUM = unchecked((int)0x8000003B);
		internal const int E_INSUFFICIENT_DATA_IN_BLOCK = unchecked((int)0x8000003C);
		internal const int E_UNRECOGNIZED_BLOCK_HEADER_FORMAT = unchecked((int)0x8000003D);
		internal const int E_INSUFFICIENT_DATA_IN_BLOCK_HEADER = unchecked((int)0x8000003E);
		internal const int E_MISSING_EVENTS = unchecked((int)0x8000003F);
		internal const int E_UNSUPPORTED_RATES_VERSION = unchecked((int)0x80000040);
		internal const int E_EVENT_TYPE_NOT_FOUND = unchecked((int)0x80000041);
		internal const int E_GROUP_NOT_FOUND = unchecked((int)0x80000042);
		internal const int E_ZERO_FREQUENCY = unchecked((int)0x80000043);

		/// <summary>
		/// The private constructor keeps the class static-only, so all use goes through the
		/// constants and GetExceptionForHResult.
		/// </summary>
		private ErrorHandler() {
		} 

		/// <summary>
		/// Builds, but does not throw, the exception for hr, leaving callers to throw it. ex stays
		/// null unless a case picks a subclass, and msg stays null only in the default case; these
		/// two nulls decide the outcome at the end.
		/// </summary>
		public static Exception GetExceptionForHResult(int hr) {
			string msg;
			Exception ex = null; 

			switch (hr) {
				case E_FILEVERSION:
					msg = "The file format version is not supported.";
					ex = new FileVersionDataAccessException(msg, hr);
					break;
				// Both lock codes fall through to one case, so a timeout and an existing lock
				// surface as the same LockTimeoutDataAccessException. For example, hr = E_LOCKED
				// sets msg and ex here, the final block leaves ex alone, and the result carries hr
				// in HResult through the DataAccessException constructor.
				case E_LOCKTIMEOUT:
				case E_LOCKED:
					msg = "The file is locked by another process.";
					ex = new LockTimeoutDataAccessException(msg, hr);
					break;
				// File-not-found sets only a message, so it becomes a plain DataAccessException
				// rather than a FileNotFoundException.
				case E_FILENOTFOUND:
					msg = "The file cannot be found.";
					break;
				case E_NORECORDS:
					msg = "There are no records.";
					break;
				case E_INDEXOUTOFRANGE:
					msg = "The specified index is out of range.";
					break;
				case E_UNKNOWNID:
					msg = "The specified id is unknown.";
					break;
				case E_READONLYFILE:
					msg = "The file is read only.";
					break;
				case E_READERROR:
					msg = "Unable to read the file.";
					break;
				case E_FILEALREADYEXISTS:
					msg = "A file with that name already exists.";
					break;
				case E_ITEMALREADYEXISTS:
					msg = "An item with that name already exists.";
					break;
				case E_ISMATHCHANNEL:
					msg = "Data cannot be written to a math channel.";
					break;
				case E_ISPROTECTEDCHANNEL:
					msg = "Data cannot be written to a protected channel.";
					break;
				case E_BADFILE:
					msg = "The file is invalid.";
					break;
				// Shares its message and exception type with E_FILEVERSION, so callers can tell
				// the two apart only by HResult.
				case E_BADFILEVERSION:
					msg = "The file format version is not supported.";
					ex = new FileVersionDataAccessException(msg, hr);
					break;
				case E_WRITEERROR:
					msg = "Unable to write to file.";
					break;
				case E_READERRORAPERIODIC:
					msg = "Aperiodic timebase does not increase monotonically.";
					break;
				case E_UNKNOWNCLIPID:
					msg = "The clip id is unknown.";
					break;
				case E_LICENSE:
					msg = "Unable to perform operation. An appropriate license is required.";
					break;
				case E_NOLICENSE:
					msg = "Unable to obtain appropriate license.";
					break;
				case E_LICENSEEXPIRED:
					msg = "License has expired.";
					break;
				case E_ISRAWCHANNEL:
					msg = "The operation is not valid for a raw channel.";
					break;
				case E_ISNORMALIZEDCHANNEL:
					msg = "The operation is not valid for a normalized channel.";
					break;
				case E_READERROR2:
					msg = "Unable to read from file.";
					break;
				case E_FILESTREAMERROR:
					msg = "General file error.";
					break;
				case E_INVALIDOPERATION:
					msg = "The operation is not permitted.";
					break;
				case E_IDSCHANGED:
					msg = "IDs have changed and are no longer valid.";
					break;
				case E_INVALIDDATATYPE:
					msg = "Invalid data type";
					break;
				case E_NOCHANNELS:
					msg = "No channels have been added to the PDS file creator.";
					break;
				case E_CHANNELNOTFOUND:
					msg = "The specified channel has not been added to the PDS file.";
					break;
				case E_NORATES:
					msg = "Data cannot be decoded because no rates table exists for the given logger.";
					break;
				case E_NODECODER:
					msg = "No decoder exists for the given logger.";
					break;
				case E_FORCEDBLOCKBREAK:
					msg = "The rates file is either corrupted or incomplete. Not all information needed to create a rates table is present.";
					break;
				case E_DATAINCOMPLETE:
					msg = "The data file is incomplete.";
					break;
				case E_MEDIANOTFOUND:
					msg = "The specified media channel has not been added to the PDS file.";
					break;
				// These block-decoding codes come out here as plain DataAccessExceptions; only
				// OffloadErrorHandler's overload that takes times wraps them as corrupt-channel
				// exceptions.
				case E_INSUFFICIENT_DATA_IN_CHANNEL_SAMPLE:
					msg = "Insufficient data in channel sample.";
					break;
				case E_DECOMPRESS:
					msg = "Failed to decompress data block.";
					break;
				case E_UNKNOWN_COMPRESSION_MODE:
					msg = "Unknown compression mode.";
					break;
				case E_CHECKSUM:
					msg = "Checksum error.";
					break;
				case E_INSUFFICIENT_DATA_IN_BLOCK:
					msg = "Insufficient data in block.";
					break;
				case E_UNRECOGNIZED_BLOCK_HEADER_FORMAT:
					msg = "Unrecognized block header format.";
					break;
				case E_INSUFFICIENT_DATA_IN_BLOCK_HEADER:
					msg = "Insufficient data in block header.";
					break;
				case E_MISSING_EVENTS:
					msg = "Detected missing events.";
					break;
				case E_UNSUPPORTED_RATES_VERSION:
					msg = "Unsupported version detected for rates file. Unable to process.";
					break;
				case E_EVENT_TYPE_NOT_FOUND:
					msg = "The specified event has not been added to the PDS file.";
					break;
				case E_GROUP_NOT_FOUND: 
                    msg = "One or more of the specified groups have not been added to the PDS file.";
					break;
				case E_ZERO_FREQUENCY:
					msg = "The rates file contains a rate with zero frequency.";
					break;
				// Any code without a case, such as a value in the gap between E_IDSCHANGED and
				// E_INVALIDDATATYPE, leaves msg null so the framework mapping is used below.
				default:
					msg = null;
					break;
			}

			// Only cases without a specific subclass reach here with ex null; a set message
			// becomes a DataAccessException that keeps hr in its HResult.
			if (ex == null) {
				if (msg == null) {
					// Marshal.GetExceptionForHR applies the framework's standard
					// HRESULT-to-exception mapping, giving a COMException for codes it does not
					// recognise.
					ex = System.Runtime.InteropServices.Marshal.GetExceptionForHR(hr);
				} else {
					ex = new DataAccessException(msg, hr);
				}
			}

			return ex;
		}
       
	}
}
