/*
 * Connects an application update service to a WPF view. It exposes release commands that forward
 * to the service and enables or disables them according to the service's current state. It also
 * shows the service's update list through a filtered default collection view. The constructor
 * subscribes to StateChanged, and each state change re-evaluates the commands and raises
 * AnyUpdatesChanged. Refresh re-reads the major-version setting and re-filters the list, and
 * Dispose detaches the handler.
 */
using System;
using System.Windows.Data;
using DordaVio;
using DordaVio.Toolset;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Properties;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade.ViewModels
{
	public sealed class ApplicationUpdatesServiceViewModel : IDisposable
	{
		#region Fields

		#region Disposed

		private Boolean m_disposed;

		#endregion // Disposed

		private ListCollectionView m_appUpdatesView;
		private Boolean? m_allowMajorVersions;

		#endregion // Fields

		#region Constructor

		internal ApplicationUpdatesServiceViewModel(ApplicationUpdatesService service)
		{
			this.Service = service;
			this.Service.StateChanged += Service_StateChanged;

			this.Download = new ParameterCommand<ApplicationRelease>(OnDownload);
			this.InstallNow = new ParameterCommand<ApplicationRelease>(OnInstallNow);
			this.InstallOnClose = new ParameterCommand<ApplicationRelease>(OnInstallOnClose);
			this.OpenReleaseNote = new ParameterCommand<ApplicationRelease>(OnOpenReleaseNote);
			this.Cancel = new ParameterlessCommand(OnCancel);

			// GetDefaultView returns the same view for every binding to this collection, so this
			// filter applies to all of them; the cast throws if the view is not a
			// ListCollectionView.
			m_appUpdatesView = (ListCollectionView)CollectionViewSource.GetDefaultView(this.Service.Updates);
			m_appUpdatesView.Filter = OnFilterUpdates;

			// Sets the initial enabled states before any StateChanged event has arrived.
			this.UpdateCommands();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(Boolean disposing)
		{
			// Only the first explicit Dispose unsubscribes, and later calls do nothing; with no
			// finalizer, the disposing-false path has no work.
			if (disposing && (!m_disposed))
			{
				this.Service.StateChanged -= Service_StateChanged;
				m_disposed = true;
			}
		}

		#endregion // Constructor

		#region Properties

		public ApplicationUpdatesService Service
		{
			get;
		}

		#region AnyUpdates

		public Boolean AnyUpdates
		{
			// Reads the filtered view, so releases rejected by OnFilterUpdates do not count as
			// updates.
			get { return !m_appUpdatesView.IsEmpty; }
		}

		public event EventHandler AnyUpdatesChanged;
		private void OnAnyUpdatesChanged()
		{
			this.AnyUpdatesChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion // AnyUpdates

		#endregion // Properties

		#region ViewModel stuff

		private void Service_StateChanged(Object sender, EventArgs e)
		{
			this.UpdateCommands();
		}

		/// <summary>
		/// Maps the service state to command availability. For example, Checked enables Download
		/// and both install commands but not Cancel, while ReadyToInstall enables Cancel and both
		/// installs but not Download. An unlisted state throws, and OpenReleaseNote is never
		/// disabled here.
		/// </summary>
		private void UpdateCommands()
		{
			// Our state based on State
			Boolean isCancelable, isDownloadEnabled, isInstallOnCloseOrNow;
			switch (this.Service.State)
			{
				case ApplicationUpdateState.Idle:
				case ApplicationUpdateState.Checking:
				{
					isCancelable = false;
					isDownloadEnabled = false;
					isInstallOnCloseOrNow = false;
					break;
				}
				case ApplicationUpdateState.Checked:
				{
					isCancelable = false;
					isDownloadEnabled = true;
					isInstallOnCloseOrNow = true;
					break;
				}
				case ApplicationUpdateState.StartingDownload:
				case ApplicationUpdateState.Downloading:
				case ApplicationUpdateState.Downloaded:
				case ApplicationUpdateState.WaitingForDeviceUpdates:
				case ApplicationUpdateState.WaitingForDevicesToBecomeIdle:
				{
					isCancelable = true;
					isDownloadEnabled = false;
					isInstallOnCloseOrNow = false;
					break;
				}
				case ApplicationUpdateState.ReadyToInstall:
				{
					isCancelable = true;
					isDownloadEnabled = false;
					isInstallOnCloseOrNow = true;
					break;
				}
				case ApplicationUpdateState.Installing:
				{
					isCancelable = false;
					isDownloadEnabled = false;
					isInstallOnCloseOrNow = false;
					break;
				}
				default:
				{
					throw new UnexpectedEnumValueException("Service.State", (Int32)this.Service.State, typeof(ApplicationUpdateState));
				}
			}

			// Setup our commands
			this.Download.IsExecuteDisabled = (isDownloadEnabled == false);
			// InstallNow and InstallOnClose always share the same enabled state.
			this.InstallNow.IsExecuteDisabled = this.InstallOnClose.IsExecuteDisabled = (isInstallOnCloseOrNow == false);
			this.Cancel.IsExecuteDisabled = (isCancelable == false);

			// Update our results view
			this.OnAnyUpdatesChanged();
		}

		#region Command Properties

		public ParameterCommand<ApplicationRelease> Download
		{
			get;
		}

		public ParameterCommand<ApplicationRelease> InstallNow
		{
			get;
		}

		public ParameterCommand<ApplicationRelease> InstallOnClose
		{
			get;
		}

		public ParameterCommand<ApplicationRelease> OpenReleaseNote
		{
			get;
		}

		public ParameterlessCommand Cancel
		{
			get;
		}

		#endregion // Command Properties

		#endregion // ViewModel stuff

		#region Commands

		#region Filter

		/// <summary>
		/// Reads the setting once and caches it; Refresh clears the cache so the next filter pass
		/// reads it again.
		/// </summary>
		private Boolean AllowMajorVersions
		{
			get
			{
				if (!m_allowMajorVersions.HasValue)
				{
					m_allowMajorVersions = Settings.Default.AllowCheckToFindMajorVersions;
				}

				return m_allowMajorVersions.Value;
			}
		}

		private void OnDownload(ApplicationRelease release)
		{
			this.Service.Download(release);
		}

		private void OnInstallNow(ApplicationRelease release)
		{
			this.Service.InstallNow(release);
		}

		private void OnInstallOnClose(ApplicationRelease release)
		{
			this.Service.InstallOnClose(release);
		}

		private void OnOpenReleaseNote(ApplicationRelease release)
		{
			this.Service.OpenReleaseNote(release);
		}

		private void OnCancel()
		{
			this.Service.CancelUpdate();
		}

		/// <summary>
		/// Items that are not ApplicationRelease are hidden. When major versions are allowed, any
		/// release greater than the running version passes; otherwise only the build-only
		/// comparison decides.
		/// </summary>
		private Boolean OnFilterUpdates(Object item)
		{
			Boolean retVal = false;
			ApplicationRelease au = (item as ApplicationRelease);
			if (au != null)
			{
				if (AllowMajorVersions)
				{
					retVal = (au.Release.IsGreaterThan(UpdateService.CurrentApplicationVersion));
				}
				else
				{
					retVal = (au.Release.IsGreaterThanBuildOnly(UpdateService.CurrentApplicationVersion));
				}
			}
			return retVal;
		}

		#endregion // Filter

		internal void Refresh()
		{
			// The cache must be cleared before the view refresh, because that refresh re-runs the
			// filter, which reads AllowMajorVersions.
			m_allowMajorVersions = null;
			m_appUpdatesView.Refresh();
			this.OnAnyUpdatesChanged();
		}

		#endregion // Commands
	}
}
