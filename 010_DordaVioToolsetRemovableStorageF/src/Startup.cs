using System;
using System.Runtime.CompilerServices;

using DordaVio.Diagnostics;

namespace DordaVio.Toolset.RemovableStorage.Formatter
{
	/// <summary>
	/// The program's entry: the shell starts it elevated as RluFormatter.exe &lt;drive&gt; &lt;config file&gt; [subfolder].
	/// </summary>
	internal static class Startup
	{
		private const string s_source = "Application";

		/// <summary>
		/// The arguments are checked before the application and its window are made, so a wrong call ends
		/// with its exit code and no window.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			int result = CheckArguments(args);
			if (result != 0)
			{
				Environment.ExitCode = result;
				return;
			}

			RunApplication();
		}

		/// <summary>
		/// Kept out of Main, so the entry and the argument check run where there is no WPF.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RunApplication()
		{
			var app = new App();
			app.InitializeComponent();
			app.Run();
		}

		/// <summary>
		/// Expected arguments are the drive letter, the configuration path and an optional
		/// subfolder. Returns 0 for good arguments, else the exit code: -1 for a wrong count, -2 for an
		/// empty drive, -3 for an empty path, -10 for an empty third argument and -11 for a
		/// missing file.
		/// </summary>
		internal static int CheckArguments(string[] args)
		{
			if ((args.Length == 2) || (args.Length == 3))
			{
				var driveLetter = args[0];
				if (!String.IsNullOrEmpty(driveLetter))
				{
					var configPath = args[1];
					if (!String.IsNullOrEmpty(configPath))
					{
						var subfolder = (args.Length == 3) ? args[2] : String.Empty;
						// Three arguments with an empty third are rejected. To omit the subfolder,
						// pass only two.
						if ((args.Length == 2) || (!String.IsNullOrEmpty(subfolder)))
						{
							Log.Add(Severity.Debug, s_source, String.IsNullOrEmpty(subfolder) ? "Formatting '{0}' with '{1}'" : "Formatting '{0}\\{2}' with '{1}'",
							        driveLetter, configPath, subfolder);
							if (System.IO.File.Exists(configPath))
							{
								return 0;
							}

							Log.Add(Severity.Error, s_source, "Configuration file does not exist");
							return -11;
						}

						Log.Add(Severity.Error, s_source, "Null sub folder supplied");
						return -10;
					}

					Log.Add(Severity.Error, s_source, "No configuration file supplied");
					return -3;
				}

				Log.Add(Severity.Error, s_source, "No drive letter supplied");
				return -2;
			}

			Log.Add(Severity.Error, s_source, "Incorrect number of arguments: {0}", args.Length);
			return -1;
		}
	}
}
