using System.IO;

namespace DordaVio.CodeLoading
{
	/// <summary>
	/// Provides a mechanism for clients to retrieve an input stream corresponding to a given file name and opening mode.
	/// </summary>
	public interface IFileStreamProvider
	{
		/// <summary>
		/// Returns an input stream corresponding to a given file name and opening mode.
		/// </summary>
		/// <param name="fileName">Name of the file for which to return a stream.</param>
		/// <param name="mode">The opening mode.</param>
		/// <returns>The stream for the specified name/mode.</returns>
		Stream OnGetFileStream(string fileName, string mode);
	}
}
