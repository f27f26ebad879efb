/*
 * Chooses exceptions for errors raised while decoding offload files, giving corruption-related
 * codes the corrupt-offload exception types and passing every other code to
 * ErrorHandler.GetExceptionForHResult.
 */
using System;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Internal helper class for handling errors found during offload file decoding in the native DataAccess library.
	/// </summary>
	internal class OffloadErrorHandler {
		private OffloadErrorHandler() {
		} 


		public static Exception GetExceptionForHResult(int hr) {
			string msg;

			// Only missing events counts as corruption in this overload; any other code gets
			// ErrorHandler's general mapping.
			if (hr == ErrorHandler.E_MISSING_EVENTS) {
				msg = "Detected missing events.";
			} else {
				msg = null;
			}

			Exception ex;

			if (msg == null) {
				ex = ErrorHandler.GetExceptionForHResult(hr);
			} else {
				ex = new CorruptOffloadDataAccessException(msg, hr);
			}

			return ex;
		}

		/// <summary>
		/// Used when the decoder reports the affected time span; the ref parameters are only read,
		/// and their values are stored in the exception.
		/// </summary>
		public static Exception GetExceptionForHResult(int hr, ref long startTime, ref long firstErrorTime, ref long estimatedEndTime) {
			string msg;

			switch (hr) {
				case ErrorHandler.E_DATAINCOMPLETE:
					msg = "The data file is incomplete.";
					break; 

				case ErrorHandler.E_INSUFFICIENT_DATA_IN_CHANNEL_SAMPLE:
					msg = "Insufficient data in channel sample.";
					break;

				case ErrorHandler.E_DECOMPRESS:
					msg = "Failed to decompress data block.";
					break;

				case ErrorHandler.E_UNKNOWN_COMPRESSION_MODE:
					msg = "Unknown compression mode.";
					break;

				case ErrorHandler.E_CHECKSUM:
					msg = "Checksum error.";
					break;

				case ErrorHandler.E_INSUFFICIENT_DATA_IN_BLOCK:
					msg = "Insufficient data in block.";
					break;

				case ErrorHandler.E_UNRECOGNIZED_BLOCK_HEADER_FORMAT:
					msg = "Unrecognized block header format.";
					break;

				case ErrorHandler.E_INSUFFICIENT_DATA_IN_BLOCK_HEADER:
					msg = "Insufficient data in block header.";
					break;

				// E_MISSING_EVENTS is not listed here, so in this overload it becomes
				// ErrorHandler's plain DataAccessException and the times are discarded.
				default:
					msg = null;
					break;
			}



			Exception ex;

			if (msg == null) {
				ex = ErrorHandler.GetExceptionForHResult(hr);
			} else {
				ex = new CorruptChannelOffloadDataAccessException(msg, ref startTime, ref firstErrorTime, ref estimatedEndTime, hr);
			}

			return ex;
		}

	}
}
