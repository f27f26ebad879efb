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
		private XmlLogWriter m_logWriter;

		private const string s_source = "Application";

		/// <summary>
		/// Logging starts first so that argument errors and the exception handlers below have a log
		/// to write to.
		/// </summary>
		public App()
		{
			var storeName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationDetails.FullApplicationTitle, ApplicationDetails.Version);
			m_logWriter = XmlLogWriterFactory.Create(ApplicationDetails.RootStoreName, storeName, true);
			Log.Start();
			Log.Add(Severity.Debug, s_source, "Application started.");

			// With a debugger attached, these handlers are not installed, so unhandled exceptions
			// reach the debugger instead of the log.
			if (!Debugger.IsAttached)
			{
				System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
				DispatcherUnhandledException += App_DispatcherUnhandledException;
				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
				var errorBanner = MetadataSpecificApp.LoadImage(typeof(App).Assembly, @"Resources/Images/ErrorBanner.bmp");
				ApplicationExceptionHelper.Create(ApplicationDetails.FullApplicationTitle, (ImageSource)errorBanner);
			}

			InitializeComponent();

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

			// Startup.Main has checked the arguments before the application was made: the drive
			// letter, the configuration path and an optional subfolder.
			var driveLetter = e.Args[0];
			var configPath = e.Args[1];
			var subfolder = (e.Args.Length == 3) ? e.Args[2] : String.Empty;
			using (RootViewModel viewModel = new RootViewModel(driveLetter, configPath, subfolder))
			{
				this.MainWindow = new MainWindow() { DataContext = viewModel };
				this.MainWindow.Show();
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
			Log.End();
			if (m_logWriter != null)
			{
				m_logWriter.Dispose();
				m_logWriter = null;
			}

			base.OnExit(e);
		}

		/// <summary>
		/// Only logs. Handled is left unset, so WPF's default handling of the exception still
		/// follows.
		/// </summary>
		private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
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
