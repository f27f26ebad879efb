using System;
using System.Diagnostics;
using System.IO;
using DordaVio.Toolset.RemovableStorage.Manager;
using Xunit;

namespace DordaVio.Toolset.RemovableStorage.Formatter.Tests
{
	public sealed class StartupTests
	{
		[Fact]
		public void FormatterStartedWithAWrongArgumentCountExitsWithItsCode()
		{
			// The shell starts RluFormatter.exe <drive> <config file> [subfolder]; here it gets the drive only.
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RluFormatter.exe");
			bool isMono = Type.GetType("Mono.Runtime") != null;
			var startInfo = new ProcessStartInfo(isMono ? "mono" : exe, (isMono ? "\"" + exe + "\" " : string.Empty) + "E:")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
			};

			using (Process formatter = Process.Start(startInfo))
			{
				Assert.True(formatter.WaitForExit(60000));
				// Unix keeps the low byte of an exit code: -1 reads 255 there.
				Assert.Equal(unchecked((byte)(int)RluConfigurationOperationResult.InvalidNumberOfArguments), unchecked((byte)formatter.ExitCode));
			}
		}
	}
}
