using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Qualefen.BootstrapperApplication.Tests
{
	public class BootstrapperTests
	{
		/// <summary>Plays the installer engine's part: answers variable look-ups from the values the test sets.</summary>
		private sealed class Engine : MarshalByRefObject, IBootstrapperEngine
		{
			private const int s_notFound = unchecked((int)0x80070490), s_moreData = unchecked((int)0x800700EA);
			public string VariableName, VariableValue;

			public int GetVariableString(string name, IntPtr value, ref int length)
			{
				if (name != VariableName)
					return s_notFound;
				if (value == IntPtr.Zero || length <= VariableValue.Length)
				{
					length = VariableValue.Length;
					return s_moreData;
				}
				var chars = (VariableValue + "\0").ToCharArray();
				Marshal.Copy(chars, 0, value, chars.Length);
				length = VariableValue.Length;
				return 0;
			}

			public void GetPackageCount(out int count) { count = 0; }
			public int GetVariableNumeric(string name, out long value) { value = 0; return s_notFound; }
			public int GetVariableVersion(string name, out long value) { value = 0; return s_notFound; }
			public int FormatString(string input, StringBuilder output, ref int length) { return s_notFound; }
			public int EscapeString(string input, StringBuilder output, ref int length) { return s_notFound; }
			public void EvaluateCondition(string condition, out bool value) { value = false; }
			public void Log(LogLevel level, string message) { }
			public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) { result = 0; }
			public void SendEmbeddedProgress(int progress, int overall, out int result) { result = 0; }
			public void SetUpdate(string path, string source, long size, UpdateHashType type, byte[] hash, int hashLength) { }
			public void SetLocalSource(string package, string payload, string path) { }
			public void SetDownloadSource(string package, string payload, string url, string user, string password) { }
			public void SetVariableNumeric(string name, long value) { }
			public void SetVariableString(string name, IntPtr value) { }
			public void SetVariableVersion(string name, long value) { }
			public void CloseSplashScreen() { }
			public void Detect(IntPtr hwndParent) { }
			public void Plan(LaunchAction action) { }
			public int Elevate(IntPtr hwndParent) { return 0; }
			public void Apply(IntPtr hwndParent) { }
			public void Quit(int exitCode) { }
			public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdle) { }
		}

		[Theory]
		[InlineData("DordaVio.Toolset.BootstrapperApplication")]
		[InlineData("DordaVio.CalTool.BootstrapperApplication")]
		public void EngineCreatesBootstrapperWhoseTitleComesFromTheVariable(string assemblyName)
		{
			// As the engine does: a new AppDomain whose configuration names the assembly, and the factory in it.
			var config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
			File.WriteAllText(config, "<configuration><configSections><sectionGroup name=\"wix.bootstrapper\" type=\"Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperSectionGroup, BootstrapperCore\"><section name=\"host\" type=\"Microsoft.Tools.WindowsInstallerXml.Bootstrapper.HostSection, BootstrapperCore\" /></sectionGroup></configSections>"
				+ "<wix.bootstrapper><host assemblyName=\"" + assemblyName + "\" /></wix.bootstrapper></configuration>");
			var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
			var domain = AppDomain.CreateDomain(assemblyName, null, setup);
			try
			{
				var factory = (BootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap(typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);
				var command = new Command();
				var engine = new Engine { VariableName = "InstallerTitle", VariableValue = "Setup of the test" };

				var bootstrapper = (Bootstrapper)factory.Create(engine, ref command);

				Assert.Equal(assemblyName, bootstrapper.GetType().Namespace);
				Assert.Equal("Setup of the test", bootstrapper.Title);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}
	}
}
