/*
 * Runs one format pass for the window. The constructor loads the device configuration and disables
 * both commands. FormatDrive creates the storage manager, builds an RluConfigurationOperation for
 * the subfolder, validates the drive, cleans it, and then awaits configuration. While it runs, the
 * operation's step and byte-count events are relayed as property-change notifications for the
 * visibility, progress and summary properties the window binds to. System.Environment.ExitCode is
 * advanced stage by stage so that an exit at any point reports how far the run got, and Dispose,
 * called when the window closes, cancels the run and releases the manager and operation.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.RemovableStorage.Manager;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.RemovableStorage.Formatter
{
	internal class RootViewModel : NotifyPropertyChangedBase, IDisposable
	{
		/// <summary>
		/// DriveLetter and Subfolder are stored as given; configFile is parsed into Configuration
		/// using s_defaultChunkSize.
		/// </summary>
		public RootViewModel(string driveLetter, string configFile, string subfolder)
		{
			DriveLetter = driveLetter;
			Subfolder = subfolder;

			Log.Add(Severity.Information, s_logSource, "Loading configuration");
			// XML, format, null-reference and not-supported failures while loading request
			// shutdown with -3 and leave Configuration null; construction then carries on.
			try
			{
				Configuration = new DeviceConfigurationCollection(configFile, s_defaultChunkSize);
				Log.Add(Severity.Information, s_logSource, "Loaded configuration");
			}
			catch (System.Xml.XmlException)
			{
				System.Windows.Application.Current.Shutdown(-3);
			}
			catch (FormatException)
			{
				System.Windows.Application.Current.Shutdown(-3);
			}
			catch (NullReferenceException)
			{
				System.Windows.Application.Current.Shutdown(-3);
			}
			catch (NotSupportedException)
			{
				System.Windows.Application.Current.Shutdown(-3);
			}

			// Both commands start disabled; FormatDrive enables Cancel once the drive validates
			// and enables Ok when the run ends.
			OkCommand = new ParameterlessCommand(OnOkCommand) { IsExecuteDisabled = true };
			CancelCommand = new ParameterlessCommand(OnCancelCommand) { IsExecuteDisabled = true };

			// Baseline exit code until FormatDrive moves it to a later stage.
			System.Environment.ExitCode = -4;
		}

		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The token is cancelled before the manager and operation are disposed; the token source
		/// itself is only cancelled, never disposed here.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_cancellationTokenSource != null)
				{
					m_cancellationTokenSource.Cancel();
				}

				if (m_removableStorageManager != null)
				{
					m_removableStorageManager.Dispose();
					m_removableStorageManager = null;
				}

				if (m_operation != null)
				{
					m_operation.Dispose();
					m_operation = null;
				}
			}
		}
		#endregion

		public String DriveLetter { get; private set; }

		public String Subfolder { get; private set; }

		public DeviceConfigurationCollection Configuration { get; private set; }

		public RluConfigurationOperation Operation
		{
			get
			{
				return m_operation;
			}
			private set
			{
				// Notifies only when the reference actually changes.
				if (m_operation != value)
				{
					m_operation = value;
					OnPropertyChanged(s_operationChanged);
				}
			}
		}


		/// <summary>
		/// Before the manager exists the ring is always shown. Afterwards it is hidden when there
		/// is no operation, when the step is Error or Completed, or when a byte total is known, so
		/// it shows only during stages without byte progress.
		/// </summary>
		public System.Windows.Visibility ProgressRingVisibility
		{
			get
			{
				if (HasBeenInitialized)
				{
					if ((Operation == null) ||
					    (Operation.Step == RluConfigurationStep.Error) ||
					    (Operation.Step == RluConfigurationStep.Completed) ||
					    (Operation.TotalBytesToWrite != 0))
					{
						return System.Windows.Visibility.Collapsed;
					}
				}

				return System.Windows.Visibility.Visible;
			}
		}

		public System.Windows.Visibility SlowWriteProgressVisibility
		{
			get
			{
				// Visible only while writing the configuration with a positive byte total, the case where byte
				// progress is reported.
				return ((Operation != null) && (Operation.Step == RluConfigurationStep.WritingConfiguration) && (Operation.TotalBytesToWrite > 0)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			}
		}

		public System.Windows.Visibility ErrorVisibility
		{
			get
			{
				return ((Operation != null) && (Operation.Step == RluConfigurationStep.Error)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			}
		}

		public System.Windows.Visibility CompletedVisibility
		{
			get
			{
				return ((Operation != null) && (Operation.Step == RluConfigurationStep.Completed)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Null without an operation. The unit is chosen from the total: GiB when total / GiB
		/// reaches 0.5, otherwise MiB, and in the last branch the written amount is shown in KiB.
		/// For example, a 3 GiB total with 768 MiB written gives 0.75 and 3 in GiB, combined by
		/// Format_AmountWrittenSummary.
		/// </summary>
		public String AmountWrittenSummary
		{
			get
			{
				String returnValue = null;

				if (Operation != null)
				{
					var total = Operation.TotalBytesToWrite;
					var written = Operation.BytesWritten;

					var totalValue = String.Empty;
					var writtenValue = String.Empty;
					if ((total / GiB) >= 0.5)
					{
						totalValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (total / (double)GiB), ManagerResources.GiB);
						writtenValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (written / (double)GiB), ManagerResources.GiB); 
					}
					else if ((total / MiB) >= 0.5)
					{
						totalValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (total / (double)MiB), ManagerResources.MiB);
						writtenValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (written / (double)MiB), ManagerResources.MiB);
					}
					else
					{
						totalValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (total / (double)MiB), ManagerResources.MiB);
						writtenValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (written / (double)KiB), ManagerResources.KiB);
					}

					returnValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_AmountWrittenSummary, writtenValue, totalValue);
				}

				return returnValue;
			}
		}

		/// <summary>
		/// Becomes true when FormatDrive creates the storage manager and is never set back to
		/// false.
		/// </summary>
		public bool HasBeenInitialized
		{
			get
			{
				return m_hasBeenInitialized;
			}
			private set
			{
				if (m_hasBeenInitialized != value)
				{
					m_hasBeenInitialized = value;
					OnPropertyChanged(s_hasBeenInitializedChanged);
				}
			}
		}

		public ParameterlessCommand OkCommand { get; private set; }

		/// <summary>
		/// Ok is enabled only after FormatDrive has finished, so it simply shuts the application
		/// down.
		/// </summary>
		private void OnOkCommand()
		{
			Log.Add(Severity.Debug, s_logSource, "User signaled completion");
			System.Windows.Application.Current.Shutdown();
		}

		public ParameterlessCommand CancelCommand { get; private set; }

		/// <summary>
		/// Signals the token that FormatDrive passed to ConfigureAsync; when the run then ends
		/// without completing, FormatDrive shuts down with -8.
		/// </summary>
		private void OnCancelCommand()
		{
			Log.Add(Severity.Debug, s_logSource, "User requested cancellation");

			if (m_cancellationTokenSource != null)
			{
				m_cancellationTokenSource.Cancel();
			}
		}

		/// <summary>
		/// async void, started from the window's Loaded handler. It resumes on the captured
		/// dispatcher context after the await. The handlers it attaches to Operation are removed on
		/// every path once the run ends.
		/// </summary>
		public async void FormatDrive()
		{
			Log.Add(Severity.Debug, s_logSource, "Starting format process");

			// The manager is created only on the first call; a later call reuses it with a fresh
			// operation.
			if (m_removableStorageManager == null)
			{
				Log.Add(Severity.Information, s_logSource, "Creating storage manager");
				m_removableStorageManager = new RemovableStorageManager();
				HasBeenInitialized = true;
			}

			Log.Add(Severity.Information, s_logSource, "Initializing operation");
			Operation = new RluConfigurationOperation(m_removableStorageManager, Subfolder);
			Operation.StepChanged += Operation_StepChanged;
			Operation.BytesWrittenChanged += Operation_ProgressPropertyChanged;
			Operation.TotalBytesToWriteChanged += Operation_ProgressPropertyChanged;

			Log.Add(Severity.Information, s_logSource, "Validating drive is suitable");
			// A null device means the letter did not validate, which gives exit code -9 without
			// cleaning or formatting.
			RemovableStorageDevice drive = Operation.ValidateDriveLetter(DriveLetter);
			if (drive != null)
			{
				OnPropertyChanged(s_progressRingVisibilityChanged);

				m_cancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = m_cancellationTokenSource.Token;
				CancelCommand.IsExecuteDisabled = false;

				// -8 covers an exit while cleaning or configuring; it is replaced by 0, -7 or the
				// clean result once those finish.
				System.Environment.ExitCode = -8;

				Log.Add(Severity.Information, s_logSource, "Erasing drive contents");
				// A clean result other than Success is cast to int and becomes the exit code
				// directly.
				var cleanResult = Operation.Clean(drive);
				if (cleanResult == RluConfigurationOperationResult.Success)
				{
					Log.Add(Severity.Information, s_logSource, "Performing format");
					await Operation.ConfigureAsync(drive, Configuration, cancellationToken);

					// Any final step other than Completed counts as a failure with exit code -7.
					if (Operation.Step == RluConfigurationStep.Completed)
					{
						Log.Add(Severity.Debug, s_logSource, "Format completed");
						System.Environment.ExitCode = 0;
					}
					else
					{
						Log.Add(Severity.Error, s_logSource, "Format failed");
						System.Environment.ExitCode = -7;
					}
				}
				else
				{
					Log.Add(Severity.Error, s_logSource, "Drive erasure failed: {0}", (int)cleanResult);
					System.Environment.ExitCode = (int)cleanResult;
				}
			}
			else
			{
				Log.Add(Severity.Error, s_logSource, "Drive not found");
				System.Environment.ExitCode = -9;
			}

			Log.Add(Severity.Information, s_logSource, "Finalizing");
			Operation.StepChanged -= Operation_StepChanged;
			Operation.BytesWrittenChanged -= Operation_ProgressPropertyChanged;
			Operation.TotalBytesToWriteChanged -= Operation_ProgressPropertyChanged;

			OnPropertyChanged(s_progressRingVisibilityChanged);

			OkCommand.IsExecuteDisabled = false;
			CancelCommand.IsExecuteDisabled = true;
			// Shutdown happens here only for a cancelled run that did not complete; otherwise the
			// application waits for Ok.
			if ((Operation.Step != RluConfigurationStep.Completed) && 
			    (m_cancellationTokenSource != null) && m_cancellationTokenSource.IsCancellationRequested)
			{
				System.Windows.Application.Current.Shutdown(-8);
			}

			Log.Add(Severity.Information, s_logSource, "Format process completed");
		}

		/// <summary>
		/// Logs each step change, or the summary on Error, and raises all four state visibilities.
		/// m_isSlowWrite is set on the first non-error step seen with a nonzero byte total and
		/// never reset, so the slow-format warning is logged at most once per view model.
		/// </summary>
		private void Operation_StepChanged(object sender, EventArgs e)
		{
			if (Operation.Step == RluConfigurationStep.Error)
			{
				Log.Add(Severity.Error, s_logSource, "Error: {0}", Operation.Summary);
			}
			else
			{
				Log.Add(Severity.Information, s_logSource, "Format stage changed: {0}", Operation.Step);

				if (m_isSlowWrite == null)
				{
					if (Operation.TotalBytesToWrite != 0)
					{
						m_isSlowWrite = true;
						Log.Add(Severity.Warning, s_logSource, "Administration rights not available, falling back to slow format");
					}
				}
			}

			OnPropertyChanged(s_slowWriteProgressVisibilityChanged);
			OnPropertyChanged(s_progressRingVisibilityChanged);
			OnPropertyChanged(s_errorVisibilityChanged);
			OnPropertyChanged(s_completedVisibilityChanged);
		}

		private void Operation_ProgressPropertyChanged(object sender, EventArgs e)
		{
			// Percentage of bytes written, or 0 when the total is zero so there is no division by
			// it. For example, 384 MiB of 1536 MiB gives 25. The log line is written only when the
			// percentage changes.
			var newProgress = (Operation.TotalBytesToWrite != 0) ? (int)((Operation.BytesWritten * 100) / Operation.TotalBytesToWrite) : 0;
			if (m_progress != newProgress)
			{
				m_progress = newProgress;
				Log.Add(Severity.Information, s_logSource, "{0}% complete", m_progress);
			}

			OnPropertyChanged(s_slowWriteProgressVisibilityChanged);
			OnPropertyChanged(s_progressRingVisibilityChanged);
			OnPropertyChanged(s_amountWrittenSummaryChanged);
		}

		/// <summary>
		/// Applies the unit rule to one value, using KiB below the MiB threshold. unitValue / GiB
		/// is long division, so 536870912 bytes gives 0, falls to the MiB branch and is shown as
		/// 512.
		/// </summary>
		private static string GetStorageUnitAndMeasurement(long unitValue)
		{
			string returnValue;
			if ((unitValue / GiB) >= 0.5)
			{
				returnValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (unitValue / (double)GiB), ManagerResources.GiB);
			}
			else if ((unitValue / MiB) >= 0.5)
			{
				returnValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (unitValue / (double)MiB), ManagerResources.MiB);
			}
			else
			{
				returnValue = String.Format(CultureInfo.CurrentCulture, ManagerResources.Format_StorageUnitAndMeasurement, (unitValue / (double)KiB), ManagerResources.KiB);
			}

			return returnValue;
		}


		private bool m_hasBeenInitialized;
		private RemovableStorageManager m_removableStorageManager;
		private RluConfigurationOperation m_operation;
		private CancellationTokenSource m_cancellationTokenSource;
		/// <summary>
		/// Null until a step change first shows a nonzero byte total, then true.
		/// </summary>
		private bool? m_isSlowWrite;
		private int m_progress;

		private const String s_logSource = "Formatter";

		/// <summary>
		/// Chunk size passed to DeviceConfigurationCollection when the configuration is parsed.
		/// </summary>
		private const uint s_defaultChunkSize = 32768;

		private const uint KiB = 1024;
		private const uint MiB = 1048576;
		private const uint GiB = 1073741824;

		/// <summary>
		/// Cached event arguments, reused for every notification of the named property.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_operationChanged = new PropertyChangedEventArgs("Operation");
		private static readonly PropertyChangedEventArgs s_progressRingVisibilityChanged = new PropertyChangedEventArgs("ProgressRingVisibility");
		private static readonly PropertyChangedEventArgs s_slowWriteProgressVisibilityChanged = new PropertyChangedEventArgs("SlowWriteProgressVisibility");
		private static readonly PropertyChangedEventArgs s_errorVisibilityChanged = new PropertyChangedEventArgs("ErrorVisibility");
		private static readonly PropertyChangedEventArgs s_completedVisibilityChanged = new PropertyChangedEventArgs("CompletedVisibility");
		private static readonly PropertyChangedEventArgs s_amountWrittenSummaryChanged = new PropertyChangedEventArgs("AmountWrittenSummary");
		private static readonly PropertyChangedEventArgs s_driveLetterChanged = new PropertyChangedEventArgs("DriveLetter");
		private static readonly PropertyChangedEventArgs s_hasBeenInitializedChanged = new PropertyChangedEventArgs("HasBeenInitialized");
	}
}
