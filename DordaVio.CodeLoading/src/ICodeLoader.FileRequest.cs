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
	public partial interface ICodeLoader
	{
		/// <summary>
		/// Gets or sets the timeout used when waiting for an initial response from the device.
		/// </summary>
		int InitialResponseTimeout { get; set; }
		/// <summary>
		/// Returns the stream that corresponds to the specified file name and opening mode.
		/// </summary>
		/// <param name="fileName">Name of the file for which to return a stream.</param>
		/// <param name="mode">The opening mode.</param>
		/// <returns>The stream for the specified name/mode.</returns>
		Stream OnGetFileStream(string fileName, string mode);
	}
}
