namespace DordaVio.Toolset.Offload {
    /// <summary>
    ///     Extension methods for <see cref="OutingError"/>.
    /// </summary>
    public static class OutingErrorExtensions {
        #region extension methods
        /// <summary>
        ///     Determines whether <paramref name="error"/> indicates that the offload/update process should be cancled.
        /// </summary>
        /// <param name="error">
        ///     The <see cref="OutingError"/> value to test.
        /// </param>
        /// <returns>
        ///     <c>true</c> if <paramref name="error"/> indicates that the offload/update process should be cancled;
        ///     otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFatal(this OutingError error) {
            // Every OutingError value is listed in exactly one of the two groups below. A value
            // added to the enum without being placed here reaches the default branch and throws,
            // so each new error must be classified as fatal or not.
            switch (error) {
                case OutingError.UserCanceled:
                case OutingError.DeviceFileReadError:
                case OutingError.WriteFailed:
                case OutingError.InvalidDataError:
                case OutingError.PdsValidFileNameFailed:
                case OutingError.OffloadDirectoryCreationFailed:
                case OutingError.OutingNoLongerPresent:
                case OutingError.OffloadError:
                case OutingError.DataAccessException:
                case OutingError.PathTooLong:
                case OutingError.SummaryFileIncorrect:
                case OutingError.NotConnected:
                case OutingError.UnauthorizedAccess:
                case OutingError.CorruptRatesFile:
                case OutingError.DriveNotFound:
                    return true;

                // These errors are reported but do not cancel the process, so offloading continues
                // with the remaining outings or data. None is included so that a successful result
                // is never treated as fatal.
                case OutingError.None:
                case OutingError.InvalidChannelData:
                case OutingError.CorruptOffload:
                case OutingError.MissingOrCorruptEventFile:
                case OutingError.MissingRatesFile:
                case OutingError.MissingLogDataFile:
                case OutingError.MissingSecondaryLogger:
                case OutingError.SecondaryLoggerCantProvideOutings:
                case OutingError.MissingSecondaryOuting:
                case OutingError.NotAllEventMessagesDecoded:
                case OutingError.FailedToDeleteOuting:
                    return false;

                default:
                    // Throwing rather than returning false keeps an unclassified error from
                    // silently letting the process continue.
                    throw new UnexpectedEnumValueException(nameof(error), (int)error, typeof(OutingError));
            }
        }
        #endregion methods
    }
}
