/*
 * Represents one outing held on an Ethernet device as a bindable object whose property changes are
 * raised on the WPF dispatcher thread. While the outing is Available or in Error, it follows the
 * device's offload properties and the service's offload options through event handlers.
 * BeginOffload either builds and queues a primary OffloadOutingJob or hands a background outing to
 * the OffloadService. The job's status, progress and completion events then flow back into Status,
 * OffloadProgress, FilePath and related properties. Status is guarded by m_syncLockStatus because
 * job events arrive off the UI thread. Dispose detaches the device and option handlers and stops
 * queued dispatcher work from touching the object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Qualefen.Chp.Communication.Offload;
using DordaVio;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Ethernet.Offload
{
	/// <summary>
	/// Raises PropertyChanged only on the dispatcher captured at construction, because
	/// OnPropertyChanged calls VerifyAccess. Status, IsActive and CanDelete re-post their
	/// notifications themselves when set from another thread.
	/// </summary>
	internal class Outing : INotifyPropertyChanged, IDisposable, IOuting
	{
		/// <summary>
		/// Subscribes to device and option events before seeding the fields from their current
		/// values, then applies the summary. Because those subscriptions keep this object reachable
		/// from the device and service, Dispose must be called when the outing is discarded.
		/// </summary>
		public Outing(OffloadService offloadService, OutingSummary summary, IEnumerable<SyncData> syncData, IEnumerable<ISynchronizedLogger> backgroundSyncData)
		{
			if (offloadService == null)
			{
				throw new ArgumentNullException("offloadService");
			}

			if (summary == null)
			{
				throw new ArgumentNullException("summary");
			}

			// Used as the log source for every AddLogEntry call, so all messages from this outing
			// carry the device key and the outing number.
			m_source = string.Format("{0} Outing #{1}", offloadService.Device.Key, summary.OutingNumber);

			m_offloadService = offloadService;
			m_device = offloadService.Device;
				m_device.IdChanged += m_device_IdChanged;
				m_id = m_device.Id;

			m_ethernetService = m_device.ParentService;
				m_ethernetService.OffloadOptions.LocationChanged += m_ethernetService_OffloadOptions_LocationChanged;
				m_ethernetService.OffloadOptions.SessionChanged += m_ethernetService_OffloadOptions_SessionChanged;
				m_ethernetService.OffloadOptions.ShortOutingThresholdSecondsChanged += m_ethernetService_OffloadOptions_ShortOutingThresholdSecondsChanged;

			m_decodeService = m_ethernetService.DecodeService;

			m_location = m_ethernetService.OffloadOptions.Location;
			m_sessionNumber = m_ethernetService.OffloadOptions.Session;

				m_device.OffloadProperties.NameChanged += m_device_OffloadProperties_NameChanged;
				m_device.OffloadProperties.DeviceCategoryChanged += m_device_OffloadProperties_DeviceCategoryChanged;
				m_device.OffloadProperties.ShortCommentChanged += m_device_OffloadProperties_ShortCommentChanged;
				m_device.OffloadProperties.LongCommentChanged += m_device_OffloadProperties_LongCommentChanged;
				m_device.OffloadProperties.UserCommentChanged += m_device_OffloadProperties_UserCommentChanged;


			m_name = m_device.OffloadProperties.Name;
			// Assigned through the property rather than the field, so a null or empty category is
			// replaced by the default from the device category cache. The Update call inside it
			// does nothing here because Status is still Available.
			DeviceCategory = m_device.OffloadProperties.DeviceCategory;
			m_shortComment = m_device.OffloadProperties.ShortComment;
			m_longComment = m_device.OffloadProperties.LongComment;
			m_userComment = m_device.OffloadProperties.UserComment;

			Status = new OutingStatusInformation(OutingOffloadState.Available);

			// UpdateDetails raises PropertyChanged directly, so the constructor has to run on the
			// dispatcher thread. UpdateCanDelete then computes the first CanDelete value from the
			// state just set.
			UpdateDetails(summary, syncData, backgroundSyncData);
			UpdateCanDelete();

		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Detaches every device and option handler that the constructor attached. After this,
		/// events on those objects no longer reach this instance.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				AddLogEntry(Severity.Debug, "Disposing");
				if (m_device != null)
				{
						m_device.IdChanged -= m_device_IdChanged;
						m_device.OffloadProperties.NameChanged -= m_device_OffloadProperties_NameChanged;
						m_device.OffloadProperties.DeviceCategoryChanged -= m_device_OffloadProperties_DeviceCategoryChanged;
						m_device.OffloadProperties.ShortCommentChanged -= m_device_OffloadProperties_ShortCommentChanged;
						m_device.OffloadProperties.LongCommentChanged -= m_device_OffloadProperties_LongCommentChanged;
						m_device.OffloadProperties.UserCommentChanged -= m_device_OffloadProperties_UserCommentChanged;
				}

				if (m_ethernetService != null)
				{
					m_ethernetService.OffloadOptions.LocationChanged -= m_ethernetService_OffloadOptions_LocationChanged;
					m_ethernetService.OffloadOptions.SessionChanged -= m_ethernetService_OffloadOptions_SessionChanged;
					m_ethernetService.OffloadOptions.ShortOutingThresholdSecondsChanged -= m_ethernetService_OffloadOptions_ShortOutingThresholdSecondsChanged;
				}

				// Job handlers that test m_offloadJob for null ignore any events that arrive after
				// this point.
				m_offloadJob = null;

				// Checked by the marshalled notification methods and by every lambda posted to the
				// dispatcher, so work queued before disposal becomes a no-op.
				m_isDisposed = true;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public EthernetDevice Device
		{
			get { return m_device; }
		}

		public DecodeService DecodeService
		{
			get { return m_decodeService; }
		}

		#region Offload Event/Handler

		public event EventHandler OffloadCompleted;

		/// <summary>
		/// Detaches from the job before anything else, then tells the service whether the offload
		/// counts as aborted, then raises OffloadCompleted. The completion path passes false here,
		/// and the abort path passes !m_userCanceled, so a user cancel is reported as not aborted.
		/// </summary>
		private void OnOffloadCompleted(bool aborted)
		{
			CleanUpOffloadJob();

			m_offloadService.OnOutingOffloadCompleted(aborted);

			if (OffloadCompleted != null)
			{
				OffloadCompleted(this, EventArgs.Empty);
			}
		}

		#endregion

		#region OffloadProgress Property/Event/Handler

		/// <summary>
		/// Set to 0 by BeginOffload and afterwards only from lambdas posted to the dispatcher, so
		/// the property and its events change on the UI thread.
		/// </summary>
		public int OffloadProgress
		{
			get { return m_offloadProgress; }
			private set
			{
				if (m_offloadProgress != value)
				{
					m_offloadProgress = value;
					OnOffloadProgressChanged();
				}
			}
		}

		public event EventHandler OffloadProgressChanged;

		private void OnOffloadProgressChanged()
		{
			OnPropertyChanged(s_offloadProgressPropertyChangedEventArgs);

			if (OffloadProgressChanged != null)
			{
				OffloadProgressChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region OffloadProgressMessage Property/Event/Handler

		public string OffloadProgressMessage
		{
			get { return m_offloadProgressMessage; }
			private set
			{
				if (value != m_offloadProgressMessage)
				{
					m_offloadProgressMessage = value;
					OnOffloadProgressMessageChanged();
				}
			}
		}

		public event EventHandler OffloadProgressMessageChanged;

		private void OnOffloadProgressMessageChanged()
		{
			OnPropertyChanged(s_offloadProgressMessagePropertyChangedEventArgs);

			if (OffloadProgressMessageChanged != null)
			{
				OffloadProgressMessageChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region Status Property/Event/Handler

		/// <summary>
		/// Reads and writes go through m_syncLockStatus because job events set this property from
		/// worker threads. The Equals test makes assigning an equal status a no-op, with no log
		/// entry and no events.
		/// </summary>
		public OutingStatusInformation Status
		{
			get
			{
				lock (m_syncLockStatus)
				{
					return m_status;
				}
			}

			private set
			{
				lock (m_syncLockStatus)
				{
					if (!m_status.Equals(value))
					{
						m_status = value;
						if (m_status.Error == OutingError.None)
						{
							// Reads Status again while the lock is already held, which works
							// because a Monitor lock can be re-entered by the thread that owns it.
							AddLogEntry(Severity.Debug, string.Format("State changed to {0}", Status.State));
						}
						else
						{
							AddLogEntry(Severity.WarningError, string.Format("State changed to {0} ({1})", Status.State, Status.Error));
						}
						OnStatusChanged();
						UpdateCanDelete(); // May be unable to delete if long outing which is complete etc so needs checking here
					}
				}
			}
		}

		public event EventHandler StatusChanged;

		/// <summary>
		/// When called off the dispatcher thread, this method posts itself and returns, so
		/// StatusChanged and PropertyChanged always run on the UI thread. The disposed check is
		/// repeated when the posted call runs.
		/// </summary>
		private void OnStatusChanged()
		{
			if (m_isDisposed)
			{
				return;
			}

			if (m_dispatcher.CheckAccess())
			{
				OnPropertyChanged(s_statusChangedEventArgs);

				if (StatusChanged != null)
				{
					StatusChanged(this, EventArgs.Empty);
				}

				// After listeners have seen the new status, the service is asked to run
				// UpdateCanXXX.
				m_offloadService.UpdateCanXXX();
			}
			else
			{
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnStatusChanged));
			}
		}

		#endregion

		#region ShortComment Property/Event/Handler

		/// <summary>
		/// Update runs before the notification. When the outing is already offloaded, it rewrites
		/// the outing information in the PDS file. During Processing or Pending it throws
		/// InvalidOperationException, so comments cannot be edited while an offload is under way.
		/// </summary>
		public string ShortComment
		{
			get { return m_shortComment; }
			set
			{
				if (m_shortComment != value)
				{
					m_shortComment = value;
					Update();
					OnPropertyChanged(s_shortCommentPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region LongComment Property/Event/Handler

		public string LongComment
		{
			get { return m_longComment; }
			set
			{
				if (m_longComment != value)
				{
					m_longComment = value;
					Update();
					OnPropertyChanged(s_longCommentPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region UserComment Property/Event/Handler

		public string UserComment
		{
			get { return m_userComment; }
			set
			{
				if (m_userComment != value)
				{
					m_userComment = value;
					Update();
					OnPropertyChanged(s_userCommentPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region DeviceCategory Property/Event/Handler

		/// <summary>
		/// A null or empty value becomes the cache's default category for the device key's
		/// MetadataName. When the key or the cache is null, it becomes string.Empty instead. The
		/// comparison with the stored value happens after this substitution.
		/// </summary>
		public string DeviceCategory
		{
			get { return m_deviceCategory; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					value = m_device.Key != null && m_ethernetService.DeviceCategoryCache != null ? m_ethernetService.DeviceCategoryCache.ObtainDefaultDeviceCategory(m_device.Key.MetadataName) : string.Empty;
				}

				if (m_deviceCategory != value)
				{
					m_deviceCategory = value;
					Update();
					OnPropertyChanged(s_deviceCategoryChangedEventArgs);
				}
			}
		}

		#endregion

		#region Location Property/Event/Handler

		public string Location
		{
			get { return m_location; }
			set
			{
				if (m_location != value)
				{
					m_location = value;
					Update();
					OnPropertyChanged(s_locationPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region Name Property/Event/Handler

		/// <summary>
		/// Besides updating the file like the other editable properties, a name that is not blank
		/// is added to OffloadOptions.Names if that list does not already contain it, so names
		/// entered here build up a shared list.
		/// </summary>
		public string Name
		{
			get { return m_name; }
			set
			{
				if (m_name != value)
				{
					m_name = value;
					Update();
					OnPropertyChanged(s_namePropertyChangedEventArgs);
					if (!string.IsNullOrWhiteSpace(m_name) && !m_ethernetService.OffloadOptions.Names.Contains(value))
					{
						m_ethernetService.OffloadOptions.Names.Add(value);
					}
				}
			}
		}

		#endregion

		#region Id Property/Event/Handler

		/// <summary>
		/// Seeded from the device in the constructor and then follows the device's IdChanged event
		/// only while AutoUpdateOffloadProperties holds.
		/// </summary>
		public string Id
		{
			get { return m_id; }
			set
			{
				if (m_id != value)
				{
					m_id = value;
					Update();
					OnPropertyChanged(s_idPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region FilePath Property/Event/Handler

		/// <summary>
		/// Starts as string.Empty and is set from the job result when the offload completes. Update
		/// skips writing to the file while this value is empty.
		/// </summary>
		public string FilePath
		{
			get { return m_pdsFilePath; }
			private set
			{
				if (m_pdsFilePath != value)
				{
					m_pdsFilePath = value;
					OnFilePathChanged();
				}
			}
		}

		public event EventHandler FilePathChanged;

		private void OnFilePathChanged()
		{
			OnPropertyChanged(s_filePathPropertyChangedEventArgs);

			if (FilePathChanged != null)
			{
				FilePathChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		/// <summary>
		/// Read from m_summary, which UpdateDetails replaces without going through a setter, so
		/// UpdateDetails raises the notifications for the summary-derived properties itself.
		/// </summary>
		public int OutingNumber
		{
			get { return m_summary.OutingNumber; }
		}

		public long Size
		{
			get { return m_summary.Size; }
		}

		#region StartTime Property

		public DateTime StartTime
		{
			get { return m_startTime; }
			internal set
			{
				if (value != m_startTime)
				{
					m_startTime = value;
					OnPropertyChanged(s_startTimePropertyChangedEventArgs);
				}
			}
		}

		/// <summary>
		/// Always the start time from the device summary. StartTime can instead be overwritten by
		/// the outing creation time that the offload job returns.
		/// </summary>
		internal DateTime RawStartTime
		{
			get { return m_summary.StartTime; }
		}

		#endregion

		#region Duration Property/Event/Handler

		/// <summary>
		/// Only an increase stamps LastDurationIncrementUtc, and IsShort is recomputed after every
		/// change. With a threshold of 30 seconds, durations of 20 s and 30 s give IsShort true and
		/// 45 s gives false, because the comparison is &lt;=.
		/// </summary>
		public TimeSpan Duration
		{
			get { return m_duration; }
			internal set
			{
				if (value != m_duration)
				{
					if (value > m_duration)
					{
						LastDurationIncrementUtc = DateTime.UtcNow;
					}

					m_duration = value;
					OnDurationChanged();
					IsShort = m_duration.TotalSeconds <= m_ethernetService.OffloadOptions.ShortOutingThresholdSeconds;
				}
			}
		}

		public event EventHandler DurationChanged;

		private void OnDurationChanged()
		{
			OnPropertyChanged(s_durationPropertyChangedEventArgs);

			if (DurationChanged != null)
			{
				DurationChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		/// <summary>
		/// Stays at DateTime.MinValue until the duration first grows. The summary in the
		/// constructor counts as growth if its duration is above zero, since m_duration starts at
		/// zero.
		/// </summary>
		internal DateTime LastDurationIncrementUtc { get; private set; }

		#region IsShort Property

		/// <summary>
		/// A change asks the service to run UpdateCanOffloadAll, so any state derived from short
		/// outings stays in step with this flag.
		/// </summary>
		public bool IsShort
		{
			get { return m_isShort; }
			private set
			{
				if (value != m_isShort)
				{
					m_isShort = value;
					OnPropertyChanged(s_isShortPropertyChangedEventArgs);
					m_offloadService.UpdateCanOffloadAll();
				}
			}
		}

		#endregion

		#region IsStaticTest Property

		public bool IsStaticTest
		{
			get { return m_isStaticTest; }
			private set
			{
				if (value != m_isStaticTest)
				{
					m_isStaticTest = value;
					OnPropertyChanged(s_isStaticTestPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		#region IsMarkedForDeletion Property/Event/Handler

		/// <summary>
		/// UpdateDetails ORs in the summary's flag and completion only sets it while it is false,
		/// so neither path clears it once set.
		/// </summary>
		public bool IsMarkedForDeletion
		{
			get { return m_isMarkedForDeletion; }
			internal set
			{
				if (value != m_isMarkedForDeletion)
				{
					m_isMarkedForDeletion = value;
					OnIsMarkedForDeletionChanged();
				}
			}
		}

		public event EventHandler IsMarkedForDeletionChanged;

		private void OnIsMarkedForDeletionChanged()
		{
			OnPropertyChanged(s_isMarkedForDeletionPropertyChangedEventArgs);

			if (IsMarkedForDeletionChanged != null)
			{
				IsMarkedForDeletionChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region SyncData Property

		/// <summary>
		/// Replaced on every UpdateDetails call, even when the new value is null.
		/// </summary>
		public IEnumerable<SyncData> SyncData { get; private set; }

		#endregion

		#region BackgroundSyncData Property

		/// <summary>
		/// Kept unchanged when UpdateDetails receives null, so a previously supplied list survives
		/// later updates.
		/// </summary>
		public IEnumerable<ISynchronizedLogger> BackgroundSyncData { get; private set; }

		#endregion

		/// <summary>
		/// Casts SyncData to ISynchronizedLogger, using an empty sequence when SyncData is null.
		/// Only when background data exists are both lists joined, de-duplicated with
		/// ISynchronizedLoggerComparer and copied to a list. Otherwise a lazy query is returned,
		/// which runs again on each enumeration.
		/// </summary>
		public IEnumerable<ISynchronizedLogger> SecondaryLoggers
		{
			get
			{
				IEnumerable<ISynchronizedLogger> results = SyncData?.Cast<ISynchronizedLogger>() ?? Enumerable.Empty<ISynchronizedLogger>();
				if (BackgroundSyncData != null)
				{
					results = results.Concat(BackgroundSyncData).Distinct(ISynchronizedLoggerComparer.Instance).ToList();
				}
				return results;
			}
		}

		#region IsActive Property/Event/Handler

		/// <summary>
		/// An active outing cannot be deleted, so every change recomputes CanDelete after the
		/// notification has been raised.
		/// </summary>
		public bool IsActive
		{
			get { return m_isActive; }
			internal set
			{
				if (value != m_isActive)
				{
					m_isActive = value;
					OnIsActiveChanged();
					UpdateCanDelete();
				}
			}
		}

		public event EventHandler IsActiveChanged;

		private void OnIsActiveChanged()
		{
			if (m_isDisposed)
			{
				return;
			}

			if (m_dispatcher.CheckAccess())
			{
				OnPropertyChanged(s_isActivePropertyChangedEventArgs);

				if (IsActiveChanged != null)
				{
					IsActiveChanged(this, EventArgs.Empty);
				}
			}
			else
			{
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnIsActiveChanged));
			}
		}

		#endregion

		#region CanDelete Property/Event/Handler

		/// <summary>
		/// Written only by UpdateCanDelete, which recalculates it from service state, deletion
		/// mark, activity and Status.
		/// </summary>
		public bool CanDelete
		{
			get { return m_canDelete; }
			private set
			{
				if (value != m_canDelete)
				{
					m_canDelete = value;
					OnCanDeleteChanged();
				}
			}
		}

		public event EventHandler CanDeleteChanged;

		private void OnCanDeleteChanged()
		{
			if (m_isDisposed)
			{
				return;
			}

			if (m_dispatcher.CheckAccess())
			{
				OnPropertyChanged(s_canDeletePropertyChangedEventArgs);

				if (CanDeleteChanged != null)
				{
					CanDeleteChanged(this, EventArgs.Empty);
				}
			}
			else
			{
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnCanDeleteChanged));
			}
		}

		#endregion

		#region IsCombined Property

		public bool IsCombined
		{
			get { return m_isCombined; }
			internal set
			{
				if (m_isCombined != value)
				{
					m_isCombined = value;
					OnPropertyChanged(s_isCombinedPropertyChangedEventArgs);
				}
			}
		}

		#endregion

		/// <summary>
		/// Gets a value indicating whether this outing is no longer present on the device.
		/// </summary>
		internal bool IsNoLongerPresentOnDevice
		{
			get
			{
				return Status.State == OutingOffloadState.OffloadedNoLongerAvailable;
			}
		}

		/// <summary>
		/// Sets the state of this outing to <see cref="OutingOffloadState.OffloadedNoLongerAvailable"/>.
		/// </summary>
		internal void SetNoLongerPresentOnDevice()
		{
			// Pending or Processing offloads are cancelled with OutingNoLongerPresent, which
			// leaves m_userCanceled false. Offloaded states keep their error and move to
			// OffloadedNoLongerAvailable. An Available outing throws NotSupportedException, so
			// callers must only use this on outings that have started or finished an offload.
			switch (Status.State)
			{
				case OutingOffloadState.Processing:
				case OutingOffloadState.Pending:
					CancelOffload(OutingError.OutingNoLongerPresent);
					break;

				case OutingOffloadState.Offloaded:
				case OutingOffloadState.OffloadedWithWarning:
					Status = new OutingStatusInformation(OutingOffloadState.OffloadedNoLongerAvailable, Status.Error);
					break;

				case OutingOffloadState.Available:
					throw new NotSupportedException();

				case OutingOffloadState.OffloadedNoLongerAvailable:
				case OutingOffloadState.Error:
					break;

				default:
					throw new UnexpectedEnumValueException("State", (int)Status.State, typeof(OutingOffloadState));
			}
		}

		/// <summary>
		/// Gets a value indiciating whether an offload operation may automatically update this outing's properties.
		/// </summary>
		private bool AutoUpdateOffloadProperties
		{
			get
			{
				// Limits device and option handlers to outings that have not been offloaded. Those
				// handlers set properties whose Update call would throw during Processing or
				// Pending, and this check keeps them from doing so.
				return Status.State == OutingOffloadState.Available || Status.State == OutingOffloadState.Error;
			}
		}

		#region WriteRawDataSetsToDisk Property

		/// <summary>
		/// Gets a value indicating whether offloaded data should be written to disk in the raw incoming transfer order,
		/// rather than regrouped according to PDS data set types.
		/// </summary>
		private bool WriteRawDataSetsToDisk
		{
			get
			{
				// The app setting is read once and cached in the nullable field. It is set to
				// false before parsing, so a missing, empty or unparsable value stays false. For
				// example, "True" gives true, while "yes" throws FormatException inside bool.Parse
				// and leaves false.
				if (!m_writeRawDataSetsToDisk.HasValue)
				{
					m_writeRawDataSetsToDisk = false;

					try
					{
						string dataSetsToRawDisk = ConfigurationManager.AppSettings["WriteRawDataSetsToDisk"];
						if (!string.IsNullOrEmpty(dataSetsToRawDisk))
						{
							m_writeRawDataSetsToDisk = bool.Parse(dataSetsToRawDisk);
						}
					}
					catch (ConfigurationErrorsException)
					{
						// Ignored
					}
					catch (FormatException)
					{
						// Ignored
					}
				}

				return m_writeRawDataSetsToDisk.Value;
			}
		}

		#endregion

		internal OffloadOutingJob OffloadJob
		{
			get { return m_offloadJob; }
		}

		internal Dispatcher Dispatcher
		{
			get { return m_dispatcher; }
		}

		internal bool IsBackgroundOuting
		{
			get { return m_summary.IsBackgroundData; }
		}

		/// <summary>
		/// Replaces the summary and resets Status to Available, so an outing that was already
		/// offloaded becomes offloadable again. Because it raises PropertyChanged directly, it must
		/// be called on the dispatcher thread.
		/// </summary>
		public void UpdateDetails(OutingSummary summary, IEnumerable<SyncData> syncData, IEnumerable<ISynchronizedLogger> backgroundSyncData)
		{
			m_summary = summary;

			StartTime = summary.StartTime;
			// The summary duration is in seconds, so 90 becomes a TimeSpan of 1 minute 30 seconds.
			Duration = TimeSpan.FromSeconds(summary.Duration);
			IsMarkedForDeletion |= summary.IsDeleted;

			SyncData = syncData;
			if (backgroundSyncData != null)
			{
				BackgroundSyncData = backgroundSyncData;
			}

			OnPropertyChanged(s_sizePropertyChangedEventArgs);
			OnPropertyChanged(s_rawStartTimePropertyChangedEventArgs);
			OnPropertyChanged(s_isBackgroundOutingPropertyChangedEventArgs);

			Status = new OutingStatusInformation(OutingOffloadState.Available);
		}

		/// <summary>
		/// First asks the service to create device objects for all secondary loggers. It then
		/// returns the loggers that have no connected device matching both serial number and
		/// network address. A logger whose device exists but is disconnected is therefore reported
		/// as missing.
		/// </summary>
		public IEnumerable<ISynchronizedLogger> CheckForMissingSecondaryLoggers()
		{
			// Ensure all devices have been created
			m_offloadService.EnsureSecondaryLoggerDevicesAreCreated(SecondaryLoggers);

			// Find the ones that don't exist or aren't connected (e.g. they were during discovery but then disconnected)
			IEnumerable<EthernetDevice> devices = m_device.ParentService.Devices;
			return SecondaryLoggers.Where(l => !devices.Any(d => d.IsConnected && d.SerialNumber == l.SerialNumber && d.NetworkAddress.Equals(l.Address))).ToList();
		}

		public void BeginOffload()
		{
			BeginOffload(null);
		}

		/// <summary>
		/// Available and Error outings can start, and finished or pending ones cannot. Processing
		/// can only start again when no primary job exists, which is the case for a background
		/// outing already handed to the service. The new Processing status and the zero progress
		/// are applied after the lock is released.
		/// </summary>
		public void BeginOffload(string filePath)
		{
			m_userCanceled = false;
			bool shouldOffload;

			// We need to grab the status and update it in one go, lest the background worker change it in the meantime
			lock (m_syncLockStatus)
			{
				switch (Status.State)
				{
					case OutingOffloadState.Available:
					case OutingOffloadState.Error:
						shouldOffload = true;
						break;

					case OutingOffloadState.Pending:
					case OutingOffloadState.Offloaded:
					case OutingOffloadState.OffloadedNoLongerAvailable:
					case OutingOffloadState.OffloadedWithWarning:
						shouldOffload = false;
						break;

					case OutingOffloadState.Processing:
						shouldOffload = m_offloadJob == null;
						break;

					default:
						throw new UnexpectedEnumValueException("State", (int)Status.State, typeof(OutingOffloadState));
				}
			}

			if (shouldOffload)
			{
				Status = new OutingStatusInformation(OutingOffloadState.Processing);
				OffloadProgress = 0;

				// Background outings are queued with the service instead of getting a job owned
				// here, so m_offloadJob stays null for them.
				if (!IsBackgroundOuting)
				{
					CreateOffloadJob(filePath);
				}
				else
				{
					m_offloadService.QueueBackgroundOutingOffload(this);
				}
			}
		}

		/// <summary>
		/// Detaches any previous job first, then creates a primary job covering the whole time
		/// range from DateTime.MinValue to DateTime.MaxValue, with no decode job or sync data. All
		/// five handlers are attached before the job is queued, so no event is missed.
		/// </summary>
		private void CreateOffloadJob(string filePath)
		{
			CleanUpOffloadJob();

			m_offloadJob = CreateOffloadJob(true, null, null, DateTime.MinValue, DateTime.MaxValue, filePath);
			m_offloadJob.StatusChanged += m_offloadJob_StatusChanged;
			m_offloadJob.Completed += m_offloadJob_Completed;
			m_offloadJob.ProgressChanged += m_offloadJob_ProgressChanged;
			m_offloadJob.ProgressMessageChanged += m_offloadJob_ProgressMessageChanged;
			m_offloadJob.Aborted += m_offloadJob_Aborted;
			m_offloadService.QueueOffloadJob(m_offloadJob);
		}

		/// <summary>
		/// GeneratePdsOutingInformation is passed as a delegate, so the job builds metadata from
		/// the property values current when it calls it. The dispose flag from GetPCPrivateStore
		/// goes along with the store, because the store must be disposed after use when that flag
		/// is true.
		/// </summary>
		private OffloadOutingJob CreateOffloadJob(bool isPrimary, DecodeOutingJob decodeJob, TimeSyncEntryCollection syncData, DateTime from, DateTime to, string filePath)
		{
			Guid setupIdentifier;
			bool dispose;
			IDataSetStore pcPrivateStore = GetPCPrivateStore(out dispose, out setupIdentifier);

			return new OffloadOutingJob(
				isPrimary,
				this,
				decodeJob, syncData, from, to,
				WriteRawDataSetsToDisk,
				m_device,
				GeneratePdsOutingInformation,
				pcPrivateStore,
				dispose,
				setupIdentifier,
				m_offloadService.IsScrutineering,
				m_summary,
				filePath
			);
		}

		/// <summary>
		/// Posts the clearing of the progress message even when no job was attached, and that
		/// clearing is skipped if the object is disposed before the post runs.
		/// </summary>
		private void CleanUpOffloadJob()
		{
			if (m_offloadJob != null)
			{
				m_offloadJob.StatusChanged -= m_offloadJob_StatusChanged;
				m_offloadJob.Completed -= m_offloadJob_Completed;
				m_offloadJob.ProgressChanged -= m_offloadJob_ProgressChanged;
				m_offloadJob.ProgressMessageChanged -= m_offloadJob_ProgressMessageChanged;
				m_offloadJob.Aborted -= m_offloadJob_Aborted;
				m_offloadJob = null;
			}

			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					if (!m_isDisposed)
					{
						OffloadProgressMessage = string.Empty; // Always clear this on abort or complete (else UI will still show it!)
					}
				}));
		}

		/// <summary>
		/// Secondary jobs are not stored in m_offloadJob and do not drive Status or progress. Only
		/// their completion and abort are forwarded to the service, and abort uses the same aborted
		/// flag convention as the primary job. These handlers are lambdas, so nothing here can
		/// detach them.
		/// </summary>
		internal OffloadOutingJob CreateSecondaryOffload(DecodeOutingJob decodeJob, TimeSyncEntryCollection syncData, DateTime from, DateTime to, string filePath)
		{
			OffloadOutingJob job = CreateOffloadJob(false, decodeJob, syncData, from, to, filePath);
			job.Completed += (s, e) =>
				{
					if (m_offloadService != null)
					{
						m_offloadService.OnOutingOffloadCompleted(false);
					}
				};
			job.Aborted += (s, e) =>
				{
					if (m_offloadService != null)
					{
						m_offloadService.OnOutingOffloadCompleted(m_userCanceled == false);
					}
				};
			return job;
		}

		internal void QueueSecondaryOffloads(IEnumerable<OffloadOutingJob> jobs)
		{
			m_offloadService.QueueOffloadJobs(jobs);
		}

		/// <summary>
		/// Gets a <see cref="IDataSetStore"/> which may be used to create an <see cref="OutingInformation"/> object.
		/// </summary>
		/// <param name="disposeAfterUse">Indicates whether the caller should dispose the returned object after use.</param>
		/// <param name="setupIdentifierToUse">The setup identifier to use for this offload operation.</param>
		/// <returns>A <see cref="IDataSetStore"/> which may be used to create a <see cref="OutingInformation"/> object.</returns>
		private IDataSetStore GetPCPrivateStore(out bool disposeAfterUse, out Guid setupIdentifierToUse)
		{
			// With an empty setup identifier, the service's shared store and the device's setup
			// are used, and the caller must not dispose the store. Otherwise the outing's own
			// setup is opened from the cache. The result is null when the cache lacks that setup
			// or when the data is malformed, and malformed data also removes the entry from the
			// cache.
			disposeAfterUse = false;
			IDataSetStore pcPrivateStore;

			if (m_summary.SetupIdentifer == Guid.Empty)
			{
				// There was no setup attached to this outing, so we'll use the setup from the device

				pcPrivateStore = m_offloadService.PCPrivateStore;
				setupIdentifierToUse = m_device.SetupIdentifier;
			}
			else
			{
				// We need to look for the correct setup to use

				setupIdentifierToUse = m_summary.SetupIdentifer; // Explicit use of setup from outing header
				pcPrivateStore = null;
				PCPrivateDataSetCache cache = m_ethernetService.PCPrivateDataSetCache;
				Stream setupDataSetStream;
				if (cache.TryOpenDataSetRead(setupIdentifierToUse, out setupDataSetStream))
				{
					try
					{
						pcPrivateStore = DataSetStoreOperations.GetPCPrivateDataSetStore(setupDataSetStream);
						disposeAfterUse = true;
					}
					catch (FileFormatException)
					{
						// The stream is set to null after disposing it, so the finally block does
						// not dispose it a second time.
						setupDataSetStream.Dispose();
						setupDataSetStream = null;

						// Remove this setup from the cache
						cache.Remove(setupIdentifierToUse);
					}
					finally
					{
						// Reached after a successful parse as well, so the stream is closed once
						// GetPCPrivateDataSetStore returns, whatever the outcome.
						if (setupDataSetStream != null)
						{
							setupDataSetStream.Dispose();
						}
					}
				}
			}

			return pcPrivateStore;
		}

		/// <summary>
		/// Called by every editable property setter after the field has changed. Offloaded outings
		/// that have a file get their PDS outing information rewritten from the current values.
		/// Processing and Pending throw, and Available or Error need no file update.
		/// </summary>
		private void Update()
		{
			switch (Status.State)
			{
				case OutingOffloadState.Offloaded:
				case OutingOffloadState.OffloadedNoLongerAvailable:
				case OutingOffloadState.OffloadedWithWarning:
					if (!string.IsNullOrEmpty(FilePath))
					{
						try
						{
							using (PdsFileWriter pdsWriter = s_pdsCreator.OpenExistingPdsFile(FilePath))
							{
								Guid setupIdentifierToUse;
								bool dispose;
								IDataSetStore pcPrivateStore = GetPCPrivateStore(out dispose, out setupIdentifierToUse);
								try
								{
									PdsOutingInformation pdsMetadata = GeneratePdsOutingInformation(pcPrivateStore).ToPdsOutingInformation(false);
									pdsWriter.SetOutingInformation(pdsMetadata);
								}
								finally
								{
									// The store is disposed only when GetPCPrivateStore opened it
									// from the cache. The service's shared store is left open.
									if (dispose)
									{
										pcPrivateStore.Dispose();
									}
								}
							}
						}
						catch (DataAccessException ex)
						{
							// A failed write does not undo the property change. It replaces the
							// status with one carrying DataAccessException and logs the file path.
							Status = new OutingStatusInformation(OutingError.DataAccessException);
							AddLogEntry(Severity.WarningError, string.Format(CultureInfo.CurrentCulture, "DataAccessException updating properties on '{0}': {1}", FilePath, ex.Message));
						}
					}
					break;
				case OutingOffloadState.Processing:
				case OutingOffloadState.Pending:
					throw new InvalidOperationException("Properties may not be edited while an outing is being offloaded or an offload is pending.");

				case OutingOffloadState.Available:
				case OutingOffloadState.Error:
					break;

				default:
					throw new UnexpectedEnumValueException("State", (int)Status.State, typeof(OutingOffloadState));
			}
		}

		#region Offload Event Handlers

		private void m_offloadJob_StatusChanged(object sender, EventArgs e)
		{
			// Events from any job other than the current one are ignored. The copy runs on the
			// job's thread and relies on the Status setter to marshal its notifications.
			if (m_offloadJob != null && sender == m_offloadJob)
			{
				Status = m_offloadJob.Status;
			}
		}

		/// <summary>
		/// Errors other than JobCanceledException are logged, and NotConnectedException becomes a
		/// NotConnected status. For example, after CancelOffload() the status already holds
		/// UserCanceled and m_userCanceled is true, so the job's JobCanceledException only logs
		/// "Offload aborted" and completion is reported with aborted false. The type test is exact,
		/// so subclasses count as errors.
		/// </summary>
		void m_offloadJob_Aborted(object sender, EventArgs e)
		{
			if (m_offloadJob != null && m_offloadJob.Exception != null && m_offloadJob.Exception.GetType() != typeof(JobCanceledException))
			{
				AddLogEntry(Severity.WarningError, "Offload aborted on error: " + m_offloadJob.Exception.Message);

				// Detect a lost connection
				if (m_offloadJob.Exception.GetType() == typeof(NotConnectedException))
				{
					Status = new OutingStatusInformation(OutingError.NotConnected);
				}
			}
			else
			{
				AddLogEntry(Severity.Debug, "Offload aborted");
			}

			// Any abort that left no error recorded is shown as UserCanceled.
			if (Status.Error == OutingError.None)
			{
				// Aborted for other reasons
				Status = new OutingStatusInformation(OutingError.UserCanceled);
			}

			OnOffloadCompleted(!m_userCanceled);
		}

		private void m_offloadJob_ProgressChanged(object sender, EventArgs e)
		{
			if (m_offloadJob != null)
			{
				// The value is read on the event's thread and captured, so the posted assignment
				// uses the progress from the moment the event was raised.
				int progress = m_offloadJob.Progress;
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						if (!m_isDisposed)
						{
							OffloadProgress = progress;
						}
					}));
			}
		}

		private void m_offloadJob_ProgressMessageChanged(object sender, EventArgs e)
		{
			if (m_offloadJob != null)
			{
				string progressMessage = m_offloadJob.ProgressMessage;
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						if (!m_isDisposed)
						{
							OffloadProgressMessage = progressMessage;
						}
					}));
			}
		}

		private void m_offloadJob_Completed(object sender, EventArgs e)
		{
			if (m_offloadJob != null)
			{
				if (m_offloadJob.Exception == null)
				{
					AddLogEntry(Severity.Debug, "Offload complete");
				}
				else
				{
					AddLogEntry(Severity.WarningError, "Offload error: " + m_offloadJob.Exception.Message);
				}

				// The result is captured before posting. Even when the job reports an exception,
				// the posted work still runs and a non-null result is still applied.
				var offloadJobResult = (OffloadOutingJobResult)m_offloadJob.Result;

				// If the object is disposed before this runs, nothing is applied and
				// OffloadCompleted is not raised.
				m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						if (!m_isDisposed)
						{
							if (offloadJobResult != null)
							{
								FilePath = offloadJobResult.FilePath;
								IsStaticTest = offloadJobResult.OutingInformation.StaticTest;
								StartTime = offloadJobResult.OutingInformation.OutingCreationTime;

								if (!IsMarkedForDeletion)
								{
									// A deletion mark already set locally is kept, and the job's
									// flag can only add a mark, never remove one.
									IsMarkedForDeletion = offloadJobResult.MarkedForDeletion;
								}
							}

							OnOffloadCompleted(false);
						}
					}));
			}
		}

		#endregion

		public void CancelOffload()
		{
			CancelOffload(OutingError.UserCanceled);
		}

		/// <summary>
		/// The state test runs before the lock, and the work inside the lock runs only for Pending
		/// or Processing. The status with the given reason is set before the job is cancelled,
		/// which the abort handler relies on to keep the reason rather than default to
		/// UserCanceled.
		/// </summary>
		private void CancelOffload(OutingError reason)
		{
			if (Status.State == OutingOffloadState.Pending || Status.State == OutingOffloadState.Processing)
			{
				lock (m_syncLockStatus)
				{
					// Only a UserCanceled reason counts as a user cancel. BeginOffload resets this
					// flag, and it decides the aborted value passed to the service.
					m_userCanceled = reason == OutingError.UserCanceled;
					Status = new OutingStatusInformation(reason);

					if (m_offloadJob != null)
					{
						m_offloadJob.Cancel();
					}

					if (IsBackgroundOuting)
					{
						m_offloadService.CancelBackgroundOutingOffload(this);
					}
				}
			}
		}

		/// <summary>
		/// Update the <c>CanDelete</c> property, based on whether a delete would be allowable.
		/// </summary>
		internal void UpdateCanDelete()
		{
			// An outing is deletable only while the service is Idle, it is not marked and not
			// active, and its state is Available, Offloaded, Error or OffloadedWithWarning. For
			// example, an Offloaded outing on an idle service gives true, while
			// OffloadedNoLongerAvailable always gives false.
			bool canDelete = false;

			if (m_offloadService.State == OffloadServiceState.Idle && !IsMarkedForDeletion && !IsActive)
			{
				switch (Status.State)
				{
					case OutingOffloadState.Available:
					case OutingOffloadState.Offloaded:
					case OutingOffloadState.Error:
					case OutingOffloadState.OffloadedWithWarning:
						canDelete = true;
						break;
					case OutingOffloadState.Processing:
					case OutingOffloadState.Pending:
					case OutingOffloadState.OffloadedNoLongerAvailable:
						break;
					default:
						throw new UnexpectedEnumValueException("state", (int)Status.State, typeof(OutingOffloadState));
				}
			}

			CanDelete = canDelete;
		}

		public bool MarkForDeletion()
		{
			// An outing that is already marked returns true without calling the service. Otherwise
			// the service's result is returned.
			bool markedForDeletion = true;

			if (!IsMarkedForDeletion)
			{
				markedForDeletion = m_offloadService.Delete(this); // Call back on ourselves (via OffloadService)
			}

			return markedForDeletion;
		}

		public override string ToString()
		{
			// Uses the invariant culture so the text stays the same regardless of the user's
			// locale.
			return string.Format(CultureInfo.InvariantCulture, "{0} (state:{1} status:{2})", OutingNumber, Status.State, Status.Error);
		}

		#region Generate Pds Values

		/// <summary>
		/// Generates a string of details for the Pds <c>System Information</c> property from the current data in 
		/// the incoming offloaded data sets and metafile instance.
		/// </summary>
		/// <returns>String of details for the Pds <c>System Information</c> property.</returns>
		private string GetSystemInformation(IDataSetStore store)
		{
			// Get all properties
			string deviceName = m_device.DeviceName;
			int metafileVersion = m_device.MetafileVersion;
			int deviceSerialNumber = m_device.Key.SerialNumber;
			string osVersion = m_device.OSVersion;
			string bootVersion = m_device.BootVersion;
			string applicationVersion = m_device.ApplicationVersion;
			// Stays NoVariant unless the setup information is valid and names a variant. The
			// metadata version stays null, and is later shown as UnknownVersion, when the setup
			// information is invalid.
			string setupString = OffloadResources.NoVariant;
			Version metadataVersion = null;
			var setupInformation = new SetupInformationDataSet(store);
			if (setupInformation.IsValid)
			{
				if (!string.IsNullOrEmpty(setupInformation.Variant))
				{
					setupString = string.Format(CultureInfo.CurrentCulture, OffloadResources.VariantFormat, setupInformation.Variant, setupInformation.VariantVersion);
				}

				metadataVersion = setupInformation.MetadataVersion;
			}

			// Get version strings
			string appVersion = string.Empty;
			string appVersionType = string.Empty;
			string appVersionDate = string.Empty;
			string appVersionChangeSet = string.Empty;
			// Reads version details for the application and for the assembly that contains
			// PdsFileCreator. Only the date part of each is used in the output.
			VersionInfoHelper.GetAppVersionInfo(out appVersion, out appVersionType, out appVersionDate, out appVersionChangeSet);

			string soVersion = string.Empty;
			string soVersionType = string.Empty;
			string soVersionDate = string.Empty;
			string soVersionChangeSet = string.Empty;
			VersionInfoHelper.GetVersionInfo(Assembly.GetAssembly(typeof(PdsFileCreator)), out soVersion, out soVersionType, out soVersionDate, out soVersionChangeSet);

			// Build string
			var builder = new StringBuilder();
			// The arguments must match the placeholders of SystemInformationFormat in this exact
			// order, and they are formatted with the invariant culture.
			builder.AppendFormat(
				CultureInfo.InvariantCulture,
				OffloadResources.SystemInformationFormat,
				deviceName,
				setupString,
				metafileVersion,
				deviceSerialNumber,
				appVersionDate,
				soVersionDate,
				bootVersion,
				osVersion,
				applicationVersion,
				metadataVersion != null ? metadataVersion.ToString() : OffloadResources.UnknownVersion);

			// Add component version info
			foreach (var c in m_device.Components)
			{
				// Appends one line per device component after the main block, in the order the
				// device lists them.
				builder.AppendFormat(CultureInfo.InvariantCulture, OffloadResources.ComponentVersionFormat, c.Name, c.VersionDescription);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Generates <see cref="OutingInformation"/> containing the outing properties and system details.
		/// </summary>
		/// <returns><see cref="OutingInformation"/> containing the outing properties and system details.</returns>
		private OutingInformation GeneratePdsOutingInformation(IDataSetStore store)
		{
			// Takes a snapshot of the current property values. The session number comes from a
			// field that SessionChanged updates only while auto-update is allowed. Telemetry and
			// remote offload are always written as false.
			return new OutingInformation
			{
				Name = Name,
				Id = Id,
				Location = Location,
				DeviceCategory = DeviceCategory,
				ShortComment = ShortComment,
				LongComment = LongComment,
				UserComment = UserComment,
				OutingNumber = OutingNumber,
				SessionNumber = m_sessionNumber,
				SystemDetails = GetSystemInformation(store),
				StaticTest = IsStaticTest,
				IsTelemetryOuting = false,
				IsRemoteOffload = false,
				OutingCreationTime = StartTime
			};
		}
		#endregion

		private void AddLogEntry(Severity severity, string message)
		{
			Log.Add(severity, m_source, message);
		}

		#region EventHandlers

		/// <summary>
		/// Each of these handlers copies the device or option value only while
		/// AutoUpdateOffloadProperties holds, and the property setter then raises its own
		/// notification.
		/// </summary>
		private void m_device_IdChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				Id = m_device.Id;
			}
		}

		private void m_device_OffloadProperties_NameChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				Name = m_device.OffloadProperties.Name;
			}
		}

		private void m_device_OffloadProperties_DeviceCategoryChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				DeviceCategory = m_device.OffloadProperties.DeviceCategory;
			}
		}

		private void m_ethernetService_OffloadOptions_LocationChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				Location = m_ethernetService.OffloadOptions.Location;
			}
		}

		private void m_device_OffloadProperties_ShortCommentChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				ShortComment = m_device.OffloadProperties.ShortComment;
			}
		}

		private void m_device_OffloadProperties_LongCommentChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				LongComment = m_device.OffloadProperties.LongComment;
			}
		}

		private void m_device_OffloadProperties_UserCommentChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				UserComment = m_device.OffloadProperties.UserComment;
			}
		}

		private void m_ethernetService_OffloadOptions_SessionChanged(object sender, EventArgs e)
		{
			if (AutoUpdateOffloadProperties)
			{
				// The session number has no property or notification, so this field only reaches
				// metadata generated after the change.
				m_sessionNumber = m_ethernetService.OffloadOptions.Session;
			}
		}

		private void m_ethernetService_OffloadOptions_ShortOutingThresholdSecondsChanged(object sender, EventArgs e)
		{
			// Runs in every state, unlike the other handlers, so a changed threshold reclassifies
			// even offloaded outings.
			IsShort = m_duration.TotalSeconds <= m_ethernetService.OffloadOptions.ShortOutingThresholdSeconds;
		}

		#endregion

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			// Throws InvalidOperationException off the dispatcher thread, which is why job-driven
			// changes are posted before any setter that reaches this method.
			m_dispatcher.VerifyAccess();

			if (PropertyChanged != null)
			{
				PropertyChanged(this, args);
			}
		}

		/// <summary>
		/// Shared by all outings and used only to reopen existing PDS files in Update.
		/// </summary>
		private static readonly PdsFileCreator s_pdsCreator = new PdsFileCreator();
		/// <summary>
		/// Cached event-args instances, so raising a notification does not allocate new arguments
		/// each time.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_filePathPropertyChangedEventArgs = new PropertyChangedEventArgs("FilePath");
		private static readonly PropertyChangedEventArgs s_idPropertyChangedEventArgs = new PropertyChangedEventArgs("Id");
		private static readonly PropertyChangedEventArgs s_offloadProgressPropertyChangedEventArgs = new PropertyChangedEventArgs("OffloadProgress");
		private static readonly PropertyChangedEventArgs s_offloadProgressMessagePropertyChangedEventArgs = new PropertyChangedEventArgs("OffloadProgressMessage");
		private static readonly PropertyChangedEventArgs s_statusChangedEventArgs = new PropertyChangedEventArgs("Status");
		private static readonly PropertyChangedEventArgs s_longCommentPropertyChangedEventArgs = new PropertyChangedEventArgs("LongComment");
		private static readonly PropertyChangedEventArgs s_shortCommentPropertyChangedEventArgs = new PropertyChangedEventArgs("ShortComment");
		private static readonly PropertyChangedEventArgs s_userCommentPropertyChangedEventArgs = new PropertyChangedEventArgs("UserComment");
		private static readonly PropertyChangedEventArgs s_locationPropertyChangedEventArgs = new PropertyChangedEventArgs("Location");
		private static readonly PropertyChangedEventArgs s_deviceCategoryChangedEventArgs = new PropertyChangedEventArgs("DeviceCategory");
		private static readonly PropertyChangedEventArgs s_namePropertyChangedEventArgs = new PropertyChangedEventArgs("Name");
		private static readonly PropertyChangedEventArgs s_isMarkedForDeletionPropertyChangedEventArgs = new PropertyChangedEventArgs("IsMarkedForDeletion");
		private static readonly PropertyChangedEventArgs s_isShortPropertyChangedEventArgs = new PropertyChangedEventArgs("IsShort");
		private static readonly PropertyChangedEventArgs s_isStaticTestPropertyChangedEventArgs = new PropertyChangedEventArgs("IsStaticTest");
		private static readonly PropertyChangedEventArgs s_startTimePropertyChangedEventArgs = new PropertyChangedEventArgs("StartTime");
		private static readonly PropertyChangedEventArgs s_durationPropertyChangedEventArgs = new PropertyChangedEventArgs("Duration");
		private static readonly PropertyChangedEventArgs s_isActivePropertyChangedEventArgs = new PropertyChangedEventArgs("IsActive");
		private static readonly PropertyChangedEventArgs s_canDeletePropertyChangedEventArgs = new PropertyChangedEventArgs("CanDelete");
		private static readonly PropertyChangedEventArgs s_isCombinedPropertyChangedEventArgs = new PropertyChangedEventArgs("IsCombined");
		private static readonly PropertyChangedEventArgs s_sizePropertyChangedEventArgs = new PropertyChangedEventArgs("Size");
		private static readonly PropertyChangedEventArgs s_rawStartTimePropertyChangedEventArgs = new PropertyChangedEventArgs("RawStartTime");
		private static readonly PropertyChangedEventArgs s_isBackgroundOutingPropertyChangedEventArgs = new PropertyChangedEventArgs("IsBackgroundOuting");

		private readonly string m_source;
		/// <summary>
		/// Captured from the running WPF application when the object is created, so an Application
		/// must exist at construction time.
		/// </summary>
		private readonly Dispatcher m_dispatcher = Application.Current.Dispatcher;
		/// <summary>
		/// Guards m_status and the state checks in BeginOffload and CancelOffload against job
		/// events on other threads.
		/// </summary>
		private readonly object m_syncLockStatus = new object();
		private OutingSummary m_summary;
		private OutingStatusInformation m_status = new OutingStatusInformation(OutingOffloadState.Available);
		private DateTime m_startTime;
		private TimeSpan m_duration;
		private int m_sessionNumber;
		private string m_id;
		private string m_name;
		private int m_offloadProgress;
		private string m_offloadProgressMessage;
		private string m_location;
		private string m_deviceCategory;
		private string m_shortComment;
		private string m_longComment;
		private string m_userComment;
		private bool m_isMarkedForDeletion;
		private bool m_isStaticTest;
		private string m_pdsFilePath = string.Empty;
		private bool m_userCanceled;
		private bool m_isShort;
		private bool m_isActive;
		private bool m_canDelete;
		private bool m_isDisposed;
		private bool m_isCombined;
		private readonly OffloadService m_offloadService;

		private readonly DecodeService m_decodeService;
		private readonly EthernetDevice m_device;
		private readonly EthernetService m_ethernetService;

		/// <summary>
		/// Holds only the primary job. It is null for background outings, it is never set for
		/// secondary jobs, and it is cleared by CleanUpOffloadJob and Dispose.
		/// </summary>
		private OffloadOutingJob m_offloadJob;
		/// <summary>
		/// Null until WriteRawDataSetsToDisk first reads the configuration, and it holds the result
		/// afterwards.
		/// </summary>
		private bool? m_writeRawDataSetsToDisk;
	}
}
