using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Qualefen.AdditionalFileInstaller.Tests
{
	public class InstallerTests
	{
		[Fact]
		public void InstallsFolderAndLeavesNoUnpackedCopies()
		{
			var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var folder = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
			var temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
			File.WriteAllText(Path.Combine(folder, "readme.txt"), "text");
			File.WriteAllText(Path.Combine(folder, "setup.msi"), "excluded");
			using (var archive = ZipFile.Open(Path.Combine(folder, "bundle.zip"), ZipArchiveMode.Create))
			{
				foreach (var name in new[] { "first.txt", "second.txt" })
				{
					using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
						writer.Write(name);
				}
			}

			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Qualefen.AdditionalFileInstaller.exe");
			var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + folder + "\"") { UseShellExecute = false };
			start.EnvironmentVariables["TMPDIR"] = temp;
			using (var process = Process.Start(start))
			{
				Assert.True(process.WaitForExit(60000));
				Assert.Equal(0, process.ExitCode);
			}

			Assert.Empty(Directory.GetFileSystemEntries(temp));
			Assert.Equal(3, Directory.GetFiles(folder).Length);
			Directory.Delete(root, true);
		}
	}
}
