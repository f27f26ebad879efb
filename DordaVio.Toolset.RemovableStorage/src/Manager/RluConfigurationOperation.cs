using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Setups;
using Severity = DordaVio.Diagnostics.Severity;
using System.Security;
using System.ComponentModel;

namespace DordaVio.Toolset.RemovableStorage.Manager
{
	/// <summary>
	/// Sets-up a removable device for RLU operation.
	/// </summary>
	public sealed class RluConfigurationOperation : INotifyPropertyChanged, IDisposable
	{
		private readonly System.Windows.Threading.Dispatcher m_dispatcher;
		private readonly RemovableStorageManager m_manager;
		private string m_summary;
		private RluConfigurationStep m_step;
		private long m_bytesWritten;
		private long m_totalBytesToWrite;
		private bool m_isDisposed;

		#region Cached Property Changed Events

		private static readonly PropertyChangedEventArgs s_summaryChanged = new PropertyChangedEventArgs( "Summary" );
		private static readonly PropertyChangedEventArgs s_stepChanged = new PropertyChangedEventArgs( "Step" );
		private static readonly PropertyChangedEventArgs s_bytesWrittenChanged = new PropertyChangedEventArgs( "BytesWritten" );
		private static readonly PropertyChangedEventArgs s_totalBytesToWriteChanged = new PropertyChangedEventArgs( "TotalBytesToWrite" );

		#endregion

		#region Constructors

		/// <summary>
		/// Initialises a new <see cref="RluConfigurationOperation"/>.
		/// </summary>
		/// <param name="manager">The <see cref="RemovableStorageManager"/> that owns this operation.</param>
		/// <param name="subfolder">If specified, a subfolder for the configuration.</param> 
		public RluConfigurationOperation( RemovableStorageManager manager, string subfolder )
		{
			if( manager == null )
			{
				throw new ArgumentNullException( "manager" );
			}

			m_manager = manager;
			Subfolder = subfolder;
			// Captured here, so the operation must be constructed on the UI thread for its events
			// to be raised there.
			m_dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
		}

		#endregion

		#region Disposal

		/// <summary>
		/// Cleans-up the object.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		private void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Only stops further notifications. There is nothing to release.
				m_isDisposed = true;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets a string containing the sub-folder path to create configuration files in.
		/// </summary>
		public string Subfolder
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a string describing the current state of the algorithm.
		/// </summary>
		public string Summary
		{
			get
			{
				return m_summary;
			}
		}

		private void UpdateSummary( string summary )
		{
			// No notification is raised when the text is unchanged, so repeating the same error is
			// silent.
			if( m_summary != summary )
			{
				m_summary = summary;

				// The field is written at once, but off the UI thread the event is only queued.
				// Summary may change before the queued event runs.
				if( m_dispatcher.Thread == Thread.CurrentThread )
				{
					OnPropertyChanged( s_summaryChanged );
				}
				else
				{
					m_dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( ()=> OnPropertyChanged( s_summaryChanged ) ) );
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the current step being performed.
		/// </summary>
		public RluConfigurationStep Step
		{
			get
			{
				return m_step;
			}
		}

		private void UpdateStep( RluConfigurationStep step )
		{
			if( m_step != step )
			{
				m_step = step;

				if( m_dispatcher.Thread == Thread.CurrentThread )
				{
					OnStepChanged();
				}
				else
				{
					m_dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( OnStepChanged ) );
				}
			}
		}

		/// <summary>
		/// Raised when the value of the <see cref="Step"/> property changes.
		/// </summary>
		public event EventHandler StepChanged;

		private void OnStepChanged()
		{
			// Checked again here because the call may have been queued before disposal.
			if( !m_isDisposed )
			{
				OnPropertyChanged( s_stepChanged );

				if( StepChanged != null )
				{
					StepChanged( this, EventArgs.Empty );
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the number of bytes written.
		/// </summary>
		public long BytesWritten
		{
			get
			{
				return m_bytesWritten;
			}
		}

		/// <summary>
		/// Raised when the value of the <see cref="BytesWritten"/> property changes.
		/// </summary>
		public event EventHandler BytesWrittenChanged;

		private void OnBytesWrittenChanged()
		{
			OnPropertyChanged( s_bytesWrittenChanged );

			if( BytesWrittenChanged != null )
			{
				BytesWrittenChanged( this, EventArgs.Empty );
			}
		}

		private void UpdateBytesWritten( long bytesWritten )
		{
			if( m_dispatcher.Thread == Thread.CurrentThread )
			{
				m_bytesWritten = bytesWritten;
				OnBytesWrittenChanged();
			}
			else
			{
				// Once disposed, updates from the worker thread are dropped instead of queued.
				if( !m_isDisposed )
				{
					m_dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( () => UpdateBytesWritten( bytesWritten ) ) );
				}
			}
		}

		private void ResetBytesWritten()
		{
			if( m_dispatcher.Thread == Thread.CurrentThread )
			{
				m_bytesWritten = 0;
				OnBytesWrittenChanged();
			}
			else
			{
				if( !m_isDisposed )
				{
					m_dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( ResetBytesWritten ) );
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the total number of bytes to write.
		/// </summary>
		public long TotalBytesToWrite
		{
			get
			{
				return m_totalBytesToWrite;
			}
		}

		/// <summary>
		/// Raised when the value of the <see cref="TotalBytesToWrite"/> property changes.
		/// </summary>
		public event EventHandler TotalBytesToWriteChanged;

		private void OnTotalBytesToWriteChanged()
		{
			OnPropertyChanged( s_totalBytesToWriteChanged );

			if( TotalBytesToWriteChanged != null )
			{
				TotalBytesToWriteChanged( this, EventArgs.Empty );
			}
		}

		private void UpdateTotalBytesToWrite( long totalBytesToWrite )
		{
			if( m_dispatcher.Thread == Thread.CurrentThread )
			{
				m_totalBytesToWrite = totalBytesToWrite;
				OnTotalBytesToWriteChanged();
			}
			else
			{
				if( !m_isDisposed )
				{
					m_dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( () => UpdateTotalBytesToWrite( totalBytesToWrite ) ) );
				}
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Looks up the device with the specified drive letter.
		/// </summary>
		/// <param name="driveLetter">A string containing the letter of the drive to validate, e.g. F:</param>
		/// <returns>The <see cref="RemovableStorageDevice"/> with the specified drive letter, if found, else <see langword="null"/>.</returns>
		public RemovableStorageDevice ValidateDriveLetter( string driveLetter )
		{
			// An empty string is rejected the same way as null.
			if( string.IsNullOrEmpty( driveLetter ) )
			{
				throw new ArgumentNullException( "driveLetter" );
			}

			// The match ignores case, so "f:" finds the device "F:". No match returns null and
			// sets the Error step.
			var claimedDevice = m_manager.Devices.FirstOrDefault( d => string.Compare( d.DeviceInfo.DriveLetter, driveLetter, StringComparison.OrdinalIgnoreCase ) == 0 );
			if( claimedDevice == null )
			{
				SetError( string.Format( CultureInfo.CurrentCulture, ManagerResources.Error_InvalidDriveLetter, driveLetter ) );
			}
			return claimedDevice;
			
		}

		/// <summary>
		/// Configures the specified device to operate with RLU.
		/// </summary>
		/// <param name="device">The <see cref="RemovableStorageDevice"/> to configure.</param>
		/// <param name="deviceConfigurationCollection">The <see cref="DeviceConfigurationCollection"/> containing the configurations to apply to the device.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken"/> used to stop the configuration process.</param>
		/// <returns>A <see cref="Task"/> representing the configuration process.</returns>
		public Task ConfigureAsync( RemovableStorageDevice device, DeviceConfigurationCollection deviceConfigurationCollection, CancellationToken cancellationToken )
		{
			// Passing the token to Task.Run means a token that is already cancelled stops
			// Configure from running at all, and the task ends as cancelled.
			return Task.Run( () => Configure( device, deviceConfigurationCollection, cancellationToken ), cancellationToken );
		}

		/// <summary>
		/// Runs on a worker thread. Every progress update below goes through the Update helpers,
		/// which marshal to the dispatcher captured in the constructor.
		/// </summary>
		private void Configure( RemovableStorageDevice device, DeviceConfigurationCollection deviceConfigurationCollection, CancellationToken cancellationToken )
		{
			// Becomes true only when the settings file exports, and every later step ANDs into it.
			// One failed step therefore keeps the whole run from reaching Completed.
			bool success = false;

			if( device.IsEmpty )
			{
				if( !cancellationToken.IsCancellationRequested )
				{
					string destination;

					// A null or empty subfolder writes straight to the drive root.
					if( string.IsNullOrEmpty( Subfolder ) )
					{
						destination = device.DeviceInfo.DriveLetter;
					}
					else
					{
						Log.Add( Severity.Debug, s_logSource, "Creating folder to contain configuration" );

						destination = Path.Combine( device.DeviceInfo.DriveLetter, Subfolder );

						// CreateDirectory does nothing if the folder already exists, so rerunning
						// on the same card is harmless.
						AttemptFileOperation( () => Directory.CreateDirectory( destination ) );
					}

					// Provisional updating of chunk allocation, so that each configuration file has a sensible size.
					deviceConfigurationCollection.UpdateChunkAllocation( device.DeviceInfo.BlockSize, device.DeviceInfo.TotalSize / (double)GiB );

					Log.Add( Severity.Debug, s_logSource, "Writing configuration" );
					var settingsXml = Path.Combine( destination, DeviceConfigurationCollection.FileName );
					AttemptFileOperation( () =>
					{
						deviceConfigurationCollection.Export( settingsXml );
						success = true;
					} );

					// Update, in case the configuration file has increased the available space.
					UpdateDevice( device );

					// Final update of chunk allocation, using whatever space is left.
					deviceConfigurationCollection.UpdateChunkAllocation( device.DeviceInfo.BlockSize, device.DeviceInfo.TotalFreeSpace / (double)GiB );

					// The index sets the file name (0.rlu, 1.rlu, ...) and, plus one, the "file i
					// of count" summary. With three configurations the summaries read 1 to 3 and
					// the files are 0.rlu to 2.rlu.
					var i = 0;
					var count = deviceConfigurationCollection.DeviceConfigurations.Count;

					Update( RluConfigurationStep.WritingConfiguration, device.DeviceInfo.DriveLetter );
					foreach( var configuration in deviceConfigurationCollection.DeviceConfigurations )
					{
						UpdateSummary( string.Format( CultureInfo.CurrentCulture, ManagerResources.RluConfigurationFileSummary, i + 1, count ) );

						Log.Add( Severity.Debug, s_logSource, "Creating logging file for: {0} ({1} chunks, size: {2})", configuration.DeviceName, configuration.AllocatedChunks, configuration.ChunkSize );
						var destinationFile = Path.Combine( destination, i.ToString( CultureInfo.InvariantCulture ) + ".rlu" );

						success &= WriteConfiguration( destinationFile, configuration, cancellationToken );

						if( !success )
						{
							break;
						}

						if( cancellationToken.IsCancellationRequested )
						{
							break;
						}

						++i;
					}

					// Clears the total whether the loop finished, failed or was cancelled, so the
					// progress display does not keep a stale total.
					UpdateTotalBytesToWrite( 0 );
				}
			}

			// Re-reads the device after writing. If the refresh fails, the error is reported as
			// the device being removed.
			if( success && !cancellationToken.IsCancellationRequested )
			{
				Update( RluConfigurationStep.Validating, device.DeviceInfo.DriveLetter );
				success &= UpdateDevice( device );

				if( !success )
				{
					SetError( ManagerResources.Error_DeviceRemoved );
				}
			}

			// Completed is set only on full success. A cancelled run reports no final step.
			if( success && !cancellationToken.IsCancellationRequested )
			{
				Update( RluConfigurationStep.Completed, device.DeviceInfo.DriveLetter );
			}
		}

		/// <summary>
		/// Cleans the specified device.
		/// </summary>
		/// <remarks>This method should only be called from the main thread, as it results in drive enumeration.</remarks>
		/// <param name="device">The <see cref="RemovableStorageDevice"/> to clean.</param>
		/// <returns>The <see cref="RluConfigurationOperationResult"/> representing the result of the operation.</returns>
		public RluConfigurationOperationResult Clean( RemovableStorageDevice device )
		{
			if( device == null )
			{
				throw new ArgumentNullException( "device" );
			}

			Update( RluConfigurationStep.CleaningDevice, device.DeviceInfo.DriveLetter );

			var result = RluConfigurationOperationResult.FailedToCleanDrive;

			try
			{
				// Starts as a failure value, so a file error swallowed by AttemptFileOperation
				// still reports failure.
				AttemptFileOperation( () => result = device.Clean() );
				if( result != RluConfigurationOperationResult.Success )
				{
					var error = new EnumLabelConverter()
					{
						EnumType = typeof( RluConfigurationOperationResult )
					}.Convert( result, typeof( string ), null, CultureInfo.CurrentCulture );

					// The converter returns UnsetValue when the enum value has no label. In that
					// case a generic message is used instead.
					SetError( error != DependencyProperty.UnsetValue ? ( string )error : ManagerResources.Error_UnknownErrorCleaningDrive );
				}
			}
			catch( ArgumentException )
			{
				SetError( ManagerResources.Error_RemovingInvalidPath );
			}

			return result;
		}

		private bool WriteConfiguration( string filePath, DeviceConfiguration configuration, CancellationToken cancellationToken )
		{
			bool success = false;
			// Bytes written counts per file, not across the whole card.
			ResetBytesWritten();

			try
			{
				AttemptFileOperation( () =>
				{
					using( RemovableStorageFile file = new RemovableStorageFile( filePath, configuration ) )
					{
						// These callbacks arrive on the worker thread. The Update methods marshal
						// them to the dispatcher.
						file.Save( UpdateTotalBytesToWrite, UpdateBytesWritten, cancellationToken );
					}
					success = true;
				} );
			}
			catch( ArgumentException )
			{
				SetError( ManagerResources.Error_WritingToInvalidPath );
			}

			return success;
		}

		private bool UpdateDevice( RemovableStorageDevice device )
		{
			bool success = false;
			AttemptFileOperation( () => success = m_manager.RefreshDevice( device ) );

			return success;
		}

		/// <summary>
		/// Turns expected file-system exceptions into an Error step with a readable message and
		/// swallows them. Callers learn of the failure only through their own flags staying false.
		/// Any other exception is logged and rethrown, which faults the task. The derived
		/// IOException types must stay ahead of IOException, or their specific messages are never
		/// reached.
		/// </summary>
		private void AttemptFileOperation( Action operation )
		{
			try
			{
				operation();
			}
			catch( SecurityException )
			{
				SetError( ManagerResources.Error_UnauthorisedAccess );
			}
			catch( UnauthorizedAccessException )
			{
				SetError( ManagerResources.Error_UnauthorisedAccess );
			}
			catch( PathTooLongException )
			{
				SetError( ManagerResources.Error_PathTooLong );
			}
			catch( DirectoryNotFoundException )
			{
				SetError( ManagerResources.Error_DirectoryNotFound );
			}
			catch( FileNotFoundException )
			{
				SetError( ManagerResources.Error_FileNotFound );
			}
			catch( IOException )
			{
				SetError( ManagerResources.Error_InputOutput );
			}
			catch( NotSupportedException )
			{
				SetError( ManagerResources.Error_InvalidPathFormat );
			}
			catch( Exception ex )
			{
				Log.Add( s_logSource, ex );
				throw;
			}
		}

		private void Update( RluConfigurationStep step, string driveLetter )
		{
			switch( step )
			{
				case RluConfigurationStep.CleaningDevice:
					UpdateSummary( string.Format( CultureInfo.CurrentCulture, ManagerResources.Summary_CleaningDevice, driveLetter ) );
					break;
				case RluConfigurationStep.WritingConfiguration:
					UpdateSummary( string.Format( CultureInfo.CurrentCulture, ManagerResources.Summary_WritingConfiguration, driveLetter ) );
					break;
				case RluConfigurationStep.Validating:
					UpdateSummary( string.Format( CultureInfo.CurrentCulture, ManagerResources.Summary_ValidatingConfiguration, driveLetter ) );
					break;
				case RluConfigurationStep.Completed:
					UpdateSummary( string.Format( CultureInfo.CurrentCulture, ManagerResources.Summary_Completed, driveLetter ) );
					break;
				case RluConfigurationStep.Error:
					// The Error step is set only through SetError, which supplies its own message.
					throw new NotSupportedException();
				default:
					throw new UnexpectedEnumValueException( "step", (int)step, typeof( RluConfigurationStep ) );
			}

			UpdateStep( step );
		}

		private void SetError( string summary )
		{
			// The summary is stored before the step changes. Handlers of the Error step therefore
			// already see the message in Summary.
			UpdateSummary( summary  );
			UpdateStep( RluConfigurationStep.Error );
		}

		#endregion

		#region Events

		/// <summary>
		/// Raised by the implementing object when one of its properties changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called when one of this instance's properties is changed, e.g. by a set accessor or internally.
		/// </summary>
		private void OnPropertyChanged( PropertyChangedEventArgs args )
		{
			if( !m_isDisposed )
			{
				if( PropertyChanged != null )
				{
					PropertyChanged( this, args );
				}
			}
		}

		#endregion

		#region Constants

		/// <summary>
		/// 1024 cubed is 1,073,741,824, which fits in a uint.
		/// </summary>
		private const uint KiB = 1024;
		private const uint MiB = KiB * 1024;
		private const uint GiB = MiB * 1024;

		private const string s_logSource = "FormatOperation";

		#endregion
	}
}
