using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;

namespace Qualefen.AdditionalFileInstaller
{
	internal static class Program
	{
		private const string s_install = "install";
		private const string s_zipExtension = ".zip";

		internal static void Main(string[] args)
		{
			// With no arguments the current folder is used; a missing folder makes the program do
			// nothing.
			var installDir = args != null && args.Any() ? args.First() : Directory.GetCurrentDirectory();
			if (Directory.Exists(installDir))
			{
				InstallFiles(installDir);
				// Runs only after every install has finished, since each unpacked copy must exist
				// while it installs.
				CleanUpTempFiles();
			}
		}

		private static void InstallFiles(string directory)
		{
			foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
				.Where(file => !s_excludedFileExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)))
			{
				// The comparison is case-sensitive, so ".ZIP" is treated as an ordinary file.
				if (Path.GetExtension(file) == s_zipExtension)
				{
					try
					{
						using (var archive = ZipFile.OpenRead(file))
						{
							// Excluded kinds are filtered inside archives too, so an archive
							// cannot bring in a file that would be skipped on disk.
							foreach (var archiveFile in archive.Entries.Where(entry => !s_excludedFileExtensions.Contains(Path.GetExtension(entry.FullName), StringComparer.OrdinalIgnoreCase)))
							{
								// Directory entries have an empty Name; skipping them keeps only
								// real files.
								if (string.IsNullOrEmpty(archiveFile.Name))
									continue;
								// Only the entry name is used, so same-named files from different
								// folders or archives overwrite each other in the temp folder.
								var filePath = Path.Combine(Path.GetTempPath(), archiveFile.Name);
								// Recorded before extraction so a partly written file is still
								// deleted at cleanup.
								s_tempFiles.Add(filePath);
								archiveFile.ExtractToFile(filePath, overwrite: true);
								TryInstallFile(filePath);
							}
						}
					}
					catch (Exception e) when (e is FileNotFoundException || e is ArgumentException
						|| e is IOException || e is NotSupportedException || e is InvalidDataException
						|| e is ObjectDisposedException || e is SecurityException || e is UnauthorizedAccessException)
					{
					}
				}
				else
				{
					TryInstallFile(file);
				}
			}
		}

		private static void TryInstallFile(string file)
		{
			try
			{
				var processStartInfo = new ProcessStartInfo(file);
				// Only files whose registered verbs include "install" are run; others are logged
				// and skipped.
				if (processStartInfo.Verbs.Contains(s_install))
				{
					using (var process = new Process
					{
						StartInfo = processStartInfo
					})
					{
						process.StartInfo.Verb = s_install;
						process.Start();
						// Waiting keeps installs one at a time and keeps the extracted file in
						// place until its install ends.
						process.WaitForExit();
					}
				}
				else
				{
					Log("Install verb not supported for " + Path.GetFileName(file));
					foreach (var verb in processStartInfo.Verbs)
						Log(verb);
				}
			}
			catch (InvalidOperationException)
			{
				/* For example the data file doesn't correspond to a Windows application,
				 * or there is no supported application for the file. Carry on, anyway */
			}
			catch (Win32Exception)
			{
				/* For example UAC is disabled, and the app requires elevation. Carry on, anyway */
			}
		}

		private static void CleanUpTempFiles()
		{
			foreach (var file in s_tempFiles)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception e) when (e is ArgumentException
					|| e is IOException || e is NotSupportedException || e is UnauthorizedAccessException)
				{
					/* Do nothing. Ultimately we're just trying to clean up after ourselves, but it's
					 * not the end of the world if an occassional temp file is left behind */
				}
			}
		}

		[Conditional("DEBUG")]
		private static void Log(string message)
		{
		}

		[Conditional("DEBUG")]
		private static void Log()
		{
		}

		/// <summary>Temp files for cleaning up afterwards</summary>
		private static readonly List<string> s_tempFiles = new List<string>();

		/// <summary>Don't automatically install these extensions, since they can be include in zipped or EXE files</summary>
		private static readonly List<string> s_excludedFileExtensions = new List<string>{ ".msi", ".inf", ".pfx", ".p7b", ".scr", ".ttf" };
	}
}
