/*
 * Boots the formatter. The constructor opens an XML log store named from the application title and
 * version and starts logging. When no debugger is attached, it also routes dispatcher and
 * unobserved task exceptions to the log. OnStartup checks the command line for a drive letter, a
 * configuration path and an optional subfolder, then either opens MainWindow bound to a
 * RootViewModel or shuts down with a negative exit code specific to the failed check. OnExit
 * releases the exception helper, ends logging and then disposes the log writer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media;

using DordaVio.Diagnostics;
using DordaVio.Toolset;

using Qualefen.UI.Exceptions;

namespace DordaVio.Toolset.RemovableStorage.Formatter
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : System.Windows.Application
	{
		/// <summary>
		/// Writer created in the constructor; OnExit disposes it and sets it to null.
		/// </summary>
		private XmlLogWriter m_logWriter;

		private const string s_source = "Application";

		public App()
		{
			var storeName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationDetails.FullApplicationTitle, ApplicationDetails.Version);
			m_logWriter = XmlLogWriterFactory.Create(ApplicationDetails.RootStoreName, storeName, true);
			Log.Start();
			Log.Add(Severity.Debug, s_source, "Application started.");

			// The exception hooks, the error banner and ApplicationExceptionHelper are set up only
			// when no debugger is attached, so under a debugger none of these handlers are
			// registered.
			if (!Debugger.IsAttached)
			{
				System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
				DispatcherUnhandledException += App_DispatcherUnhandledException;
				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
				var errorBanner = MetadataSpecificApp.LoadImage(typeof(App).Assembly, @"Resources/Images/ErrorBanner.bmp");
				ApplicationExceptionHelper.Create(ApplicationDetails.FullApplicationTitle, errorBanner);
			}

			InitializeComponent();

			// Hooked after InitializeComponent, so only assemblies loaded from this point on are
			// logged.
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
		}

		protected override void OnStartup(System.Windows.StartupEventArgs e)
		{
			base.OnStartup(e);

			var assembly = Assembly.GetExecutingAssembly();

			var titleAttribute = assembly.GetCustomAttributes(false).OfType<AssemblyTitleAttribute>().FirstOrDefault();
			var name = (titleAttribute == null) ? String.Empty : titleAttribute.Title;
			var assemblyName = assembly.GetName();

			Log.Add(Severity.Debug, s_source, "Starting {0} {1}", name, assemblyName.Version);

			// Accepted forms are "drive configPath" and "drive configPath subfolder"; any other
			// count exits with -1. Each failed check below logs an error and shuts down with its
			// own code: -2 for an empty drive, -3 for an empty config path, -10 for an empty third
			// argument, and -11 when the config file is not on disk.
			if ((e.Args.Length == 2) || (e.Args.Length == 3))
			{
				var driveLetter = e.Args[0];
				if (!String.IsNullOrEmpty(driveLetter))
				{
					var configPath = e.Args[1];
					if (!String.IsNullOrEmpty(configPath))
					{
						var subfolder = (e.Args.Length == 3) ? e.Args[2] : String.Empty;
						// With three arguments the subfolder must be non-empty; with two it is
						// passed on as an empty string.
						if ((e.Args.Length == 2) || (!String.IsNullOrEmpty(subfolder)))
						{
							Log.Add(Severity.Debug, s_source, String.IsNullOrEmpty(subfolder) ? "Formatting '{0}' with '{1}'" : "Formatting '{0}\\{2}' with '{1}'",
							        driveLetter, configPath, subfolder);
							if (System.IO.File.Exists(configPath))
							{
								RootViewModel viewModel = new RootViewModel(driveLetter, configPath, subfolder);
								this.MainWindow = new MainWindow() { DataContext = viewModel };
								// Disposing the view model when the window closes cancels its
								// token and releases its manager and operation.
								this.MainWindow.Closed += (closedSender, closedArgs) => viewModel.Dispose();
								this.MainWindow.Show();
							}
							else
							{
								Log.Add(Severity.Error, s_source, "Configuration file does not exist");
								Shutdown(-11);
							}
						}
						else
						{
							Log.Add(Severity.Error, s_source, "Null sub folder supplied");
							Shutdown(-10);
						}
					}
					else
					{
						Log.Add(Severity.Error, s_source, "No configuration file supplied");
						Shutdown(-3);
					}
				}
				else
				{
					Log.Add(Severity.Error, s_source, "No drive letter supplied");
					Shutdown(-2);
				}
			}
			else
			{
				Log.Add(Severity.Error, s_source, "Incorrect number of arguments: {0}", e.Args.Length);
				Shutdown(-1);
			}
		}

		protected override void OnExit(System.Windows.ExitEventArgs e)
		{
			Log.Add(Severity.Information, s_source, "Closing Application");

			if (ApplicationExceptionHelper.Instance != null)
			{
				ApplicationExceptionHelper.Instance.Dispose();
			}

			Log.Add(Severity.Debug, s_source, "Application closed");
			// Logging is ended before the writer created in the constructor is disposed, so the
			// closing entries are added while the writer still exists.
			Log.End();
			if (m_logWriter != null)
			{
				m_logWriter.Dispose();
				m_logWriter = null;
			}

			base.OnExit(e);
		}

		private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Only logs the exception; e.Handled is left as it was.
			Log.Add(s_source, e.Exception);
		}

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Log.Add(s_source, e.Exception);
		}

		private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			Log.Add(Severity.Information, s_source, "Loaded assembly '{0}'", args.LoadedAssembly.FullName);
		}
	}
}
