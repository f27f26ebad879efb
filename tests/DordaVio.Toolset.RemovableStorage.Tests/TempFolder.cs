using System;
using System.IO;

namespace DordaVio.Toolset.RemovableStorage.Tests
{
	/// <summary>
	/// A folder of its own under the temporary folder, removed at the end.
	/// </summary>
	internal sealed class TempFolder : IDisposable
	{
		public TempFolder()
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RluTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);
		}

		public string Path { get; }

		public string Write(string name, string text)
		{
			string path = System.IO.Path.Combine(Path, name);
			File.WriteAllText(path, text);
			return path;
		}

		public void Dispose()
		{
			Directory.Delete(Path, true);
		}
	}
}
