using System;
using System.IO;

namespace DordaVio.CodeLoading
{
    /// <summary>
    /// Complete event arguments
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Construct new event
        /// </summary>
        public CompleteEventArgs(bool success, string message)
        {
            // Success is true only when the final block was acknowledged. On failure Message holds
            // the abort reason, for example "Timeout" once the retries run out. On success it
            // reads like "Successfully sent file in 3s".
            Success = success;
            Message = message;
        }

        /// <summary>
        /// Gets whether file transfer succeeded or not
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Gets a message associated with success (eg. number of bytes transferred)
        /// </summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// Progress event arguments
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Construct a new progress event
        /// </summary>
        /// <param name="value">The current progress value</param>
        /// <param name="max">The maximum progress value</param>
        public ProgressEventArgs(int value, int max)
            : this(value, max, string.Empty, DateTime.Now)
        { }

        /// <summary>
        /// Construct a new progress event
        /// </summary>
        /// <param name="value">The current progress value</param>
        /// <param name="max">The maximum progress value</param>
        /// <param name="status">A status string describing the operation in progress</param>
        public ProgressEventArgs(int value, int max, string status)
            : this(value, max, status, DateTime.Now)
        { }

        /// <summary>
        /// Construct a new progress event
        /// </summary>
        /// <param name="value">The current progress value</param>
        /// <param name="max">The maximum progress value</param>
        /// <param name="status">A status string describing the operation in progress</param>
        /// <param name="time">The time of the event</param>
        public ProgressEventArgs(int value, int max, string status, DateTime time)
        {
            // TftpServer fills Value and Max with the stream position and length in bytes, for
            // example 1024 of 4096. The read-request notice uses 0 of 100 instead, so Max is not
            // always a byte count. Status is empty for plain progress ticks. The shorter
            // constructors stamp the local time.
            Value = value;
            Max = max;
            Status = status;
            Time = time;
        }

        /// <summary>
        /// Gets the current progress value
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Gets the maximum progress value
        /// </summary>
        public int Max { get; private set; }

        /// <summary>
        /// Gets a progress status string
        /// </summary>
        public string Status { get; private set; }

        /// <summary>
        /// Gets the time the progress event occurred
        /// </summary>
        public DateTime Time { get; private set; }
    }

    /// <summary>
    /// Error event arguments
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Construct new error event
        /// </summary>
        public ErrorEventArgs(string value)
        {
            // Value is human-readable text, not a code. Errors reported by the device are prefixed
            // "Device Error:".
            Value = value;
        }

        /// <summary>
        /// Gets the error value
        /// </summary>
        public string Value { get; private set; }
    }

    /// <summary>
    /// An interface defining an object that can load code to the device
    /// </summary>
    public partial interface ICodeLoader : IDisposable
    {
        /// <summary>
        /// Gets whether the device is little-endian
        /// </summary>
        bool IsLittleEndian { get; }

        /// <summary>
        /// Gets whether a stream is currently being sent
        /// </summary>
        bool IsSending { get; }

        /// <summary>
        /// Gets/sets whether verbose output is produce
        /// </summary>
        bool Verbose { get; set; }

        /// <summary>
        /// Occurs when a file transfer has progressed
        /// </summary>
        event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Occurs when an error occurs
        /// </summary>
        event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Occurs when a file transfer is complete
        /// </summary>
        event EventHandler<CompleteEventArgs> Complete;

        /// <summary>
        /// Start the code loader
        /// </summary>
        /// <param name="localAdapter">The local adapter to communicate on</param>
        /// <param name="tftpPort">The port for the TFTP server to use</param>
        void Start(System.Net.IPAddress localAdapter, int tftpPort);

        /// <summary>
        /// Stop the code loader
        /// </summary>
        void Stop();

        /// <summary>
        /// Send a file the device
        /// </summary>
        /// <param name="targetDevice">The device to send to</param>
        /// <param name="targetFile">The filename to use</param>
        /// <param name="sourceFile">The file to send</param>
        void SendFile(
            System.Net.IPEndPoint targetDevice,
            string sourceFile,
            string targetFile,
            string sectionName);

        /// <summary>
        /// Send a stream to the device
        /// </summary>
        /// <param name="targetDevice">The device to send to</param>
        /// <param name="targetFile">The file to send to</param>
        /// <param name="sourceStream">The stream to send</param>
        void SendStream(
            System.Net.IPEndPoint targetDevice,
            Stream sourceStream,
            string targetFile,
            string sectionName);
    }
}
