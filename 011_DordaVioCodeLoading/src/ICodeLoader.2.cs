using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DordaVio.CodeLoading
{
	/// <summary>
	/// Defines a service for loading programs into the eLxr RTOS.
	/// </summary>
	public interface ICodeLoader : IDisposable
	{
		/// <summary>
		/// Determines if the code loader is sending data.
		/// </summary>
		bool IsSending { get; }
		/// <summary>
		/// Gets or sets the timeout used when waiting for an initial response from the device.
		/// </summary>
		int InitialResponseTimeout { get; set; }
		/// <summary>
		/// Determines if the code loader should log all of its output.
		/// </summary>
		bool Verbose { get; set; }
		/// <summary>
		/// Event fired when a send operation completes, either successfully or not.
		/// </summary>
		event EventHandler<CompleteEventArgs> Complete;
		/// <summary>
		/// Event fired when an error occurs while a send operation is in progress.
		/// </summary>
		event EventHandler<ErrorEventArgs> Error;
		/// <summary>
		/// Event fired when a significant amount of data is sent.
		/// </summary>
		event EventHandler<ProgressEventArgs> Progress;
		/// <summary>
		/// Starts the code loader.
		/// </summary>
		/// <param name="localAdapter">The IP Address of the local interface to use when connecting to targeted devices.</param>
		/// <param name="tftpPort">The port on which to accept TFTP connections from probed devices.</param>
		void Start(IPAddress localAdapter, int tftpPort);
		/// <summary>
		/// Stops the code loader.
		/// </summary>
		void Stop();
		/// <summary>
		/// Sends an ELF image to a device over TFTP.
		/// </summary>
		/// <param name="targetDevice">The device to which the image should be sent.</param>
		/// <param name="sourceStream">The stream from which the image should be read.</param>
		/// <param name="targetFile">A descriptive name of the file being sent.  This must be a textual name 4-32 characters in length.</param>
		/// <param name="sectionName">Optional section name in which to store the image (for future use).</param>
		void SendStream(IPEndPoint targetDevice, Stream sourceStream, string targetFile, string sectionName);
		/// <summary>
		/// Sends an ELF image to a device over TFTP.
		/// </summary>
		/// <param name="targetDevice">The device to which the image should be sent.</param>
		/// <param name="sourceFile">The file from which the image should be read.</param>
		/// <param name="targetFile">A descriptive name of the file being sent.  This must be a textual name 4-32 characters in length.</param>
		/// <param name="sectionName">Optional section name in which to store the image (for future use).</param>
		void SendFile(IPEndPoint targetDevice, string sourceFile, string targetFile, string sectionName);
		/// <summary>
		/// Returns the stream that corresponds to the specified file name and opening mode.
		/// </summary>
		/// <param name="fileName">Name of the file for which to return a stream.</param>
		/// <param name="mode">The opening mode.</param>
		/// <returns>The stream for the specified name/mode.</returns>
		Stream OnGetFileStream(string fileName, string mode);
	}
}
