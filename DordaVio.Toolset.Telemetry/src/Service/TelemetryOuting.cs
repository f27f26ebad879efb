/*
 * Gathers raw telemetry packets from one or more radio decode engines that share a telemetry key.
 * It decodes them against a setup data set and feeds the results to logging, data sending, watch
 * clients and telltales. Packets arrive on caller threads through AddChannelPacket and
 * AddEventPacket. They are queued per table source under m_packetsLock, and an auto-reset event
 * wakes the matching decode function. SetSetupIdentifier starts the decode of the setup, which
 * builds channels, watch channels and telltales, starts logging and sending, and then drains the
 * queued packets. Non-dummy instances are shared through a static, reference-counted list: each
 * Get must be paired with a Release.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.ObjectModel;
using DordaVio.DataAccess;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Service.Data;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using TelltaleInformationItem = DordaVio.Toolset.DataSets.TelltaleInformation;
using EventData = DordaVio.Toolset.Telemetry.Service.Data.EventData;

namespace DordaVio.Toolset.Telemetry.Service
{
	/// <summary>
	/// Represents a single telemetry outing.
	/// </summary>
	public sealed class TelemetryOuting : StatisticsOuting, ITelltaleService
	{
		#region Fields

		/// <summary>
		/// A radio counts as connected while any of its sources has received a packet within this
		/// span; see OnPerformPeriodicTasks.
		/// </summary>
		private static readonly TimeSpan s_idleTime = TimeSpan.FromSeconds(20);

		/// <summary>
		/// Registry of non-dummy outings, guarded by s_outingsLock. Get searches it by telemetry
		/// key, and Release removes an entry when its count reaches zero.
		/// </summary>
		private static List<TelemetryOuting> s_outings = new List<TelemetryOuting>();
		private static object           s_outingsLock = new object();

		private readonly TelemetryService          m_telemetryService;
		private readonly PCPrivateDataSetCache     m_pcPrivateDataSetCache;
		private readonly TelemetryOptions          m_telemetryOptions;
		/// <summary>
		/// Reception status bit fields handed to the logger and sender; CreateTelemetryChannels
		/// refreshes them from the setup through UpdateBitFields.
		/// </summary>
		private readonly BitField[]                m_receptionStatusBitFields;
		/// <summary>
		/// Event id which, in OnEvent logging mode, starts a new coverage region and a logged data
		/// update; it stays null when the setup defines no trigger.
		/// </summary>
		private          uint?                     m_telemetryLoggingUpdateTrigger;
		private          EventDecodeDataSet        m_eventDecodeDataSet;
		private          TelemetryChannelsDataSet  m_telemetryChannelsDataSet;
		private          ChannelInformationDataSet m_channelInformationDataSet;
		/// <summary>
		/// Byte order taken from the setup information. It is used to decode the outing number,
		/// channel packets and event packets, and is false until a setup is decoded.
		/// </summary>
		private          bool                      m_isLittleEndian;
		/// <summary>
		/// The four events are paired with decode methods in OnInitialize; setting one wakes the
		/// decode thread to run its method. Dispose closes and nulls them under m_shutdownLock, so
		/// every Set goes through SetUnlessDisposed.
		/// </summary>
		private          AutoResetEvent            m_signalSetupRetrieved   = new AutoResetEvent(false);
		private          AutoResetEvent            m_signalNewChannelData   = new AutoResetEvent(false);
		private          AutoResetEvent            m_signalNewEventData     = new AutoResetEvent(false);
		private          AutoResetEvent            m_signalUpdateLoggedData = new AutoResetEvent(false);
		private readonly object                    m_shutdownLock = new object();

		/// <summary>
		/// Update rate given to watch channels, and the threshold in OnSignalCompletedRate at or
		/// above which rate-complete notifications are throttled.
		/// </summary>
		private const int s_maximumUpdateRate = 10;
		/// <summary>
		/// 10 &lt;&lt; 20 is 10,485,760 bytes. This is the per-source cap on queued channel packets
		/// while no setup is decoded; the event cap below is 5 &lt;&lt; 20, or 5,242,880 bytes.
		/// </summary>
		private const int s_maxCachedChannelDataBytes = 10 << 20;
		private const int s_maxCachedEventDataBytes =   5 << 20;

		private OutingNumber m_outingNumber;
		/// <summary>
		/// Supplied by the telemetry service and possibly shared with other outings. It guards the
		/// radios' sources, logging state, logger, sender, watch channels, requested watches and
		/// combined clients.
		/// </summary>
		private readonly object m_settingsLock;
		private          LoggingMode           m_loggingMode;
		private          DeviceOffloadProperties m_offloadProperties;
		private          DeviceInformation     m_deviceInfo;
		private          int                   m_serialNumber;
		private          TimeSpan              m_loggingInterval;
		private          bool                  m_isLogging;
		private readonly IChannelDatabase      m_channelDatabase;
		private readonly OffloadOptions        m_offloadOptions;
		/// <summary>
		/// Created lazily by StartLogging and disposed when the outing number changes, so the next
		/// logger is built with the new number.
		/// </summary>
		private          TelemetryLogger       m_telemetryLogger;
		private          TelemetryProvider     m_dataAnalysisProvider;
		private          TelemetrySender       m_telemetrySender;
		/// <summary>
		/// Each non-dummy radio gets this many table sources, indexed by table index; setup tables
		/// with a higher index are ignored.
		/// </summary>
		private const    int                   s_maxSourcesPerRadio = 4;
		/// <summary>
		/// Set by DecodePCPrivate. Until then packets are only queued, with size caps, and the
		/// decode methods return without touching them.
		/// </summary>
		private          bool                  m_haveDecodedSetup;

		/// <summary>
		/// These names come from the telltales data set. The lap and outing number names are
		/// written with Interlocked.Exchange, and all three are read through
		/// Interlocked.CompareExchange in the public properties.
		/// </summary>
		private          string   m_lapNumberTelltaleName;
		private          string   m_outingNumberTelltaleName;
		private          string   m_validityTelltaleName;
		/// <summary>
		/// Matched by name in CreateTelltales. UpdateTelltales does nothing unless all three are
		/// non-null.
		/// </summary>
		private          Telltale m_lapNumberTelltale;
		private          Telltale m_outingNumberTelltale;
		private          Telltale m_validityTelltale;

		/// <summary>
		/// Last status accepted by UpdateLoggingStatus; it decides whether a Disabled status may
		/// replace the current one.
		/// </summary>
		private          LoggingStatus m_loggingStatus;
		private          IWatchService m_deviceWatchService;

		/// <summary>
		/// Throttles the body of OnPerformPeriodicTasks to at most once per second.
		/// </summary>
		private          DateTime m_lastPeriodicTask = DateTime.UtcNow;

		// Packet lock
		private readonly Dictionary<TelemetryOutingTableSource, TelemetryTiming> m_telemetryTiming = new Dictionary<TelemetryOutingTableSource, TelemetryTiming>();
		/// <summary>
		/// Holds the last 10 decoded events. An event equal to one of them under EventDataComparer
		/// is not logged, sent or cached again.
		/// </summary>
		private readonly RingBuffer<EventData> m_eventCache = new RingBuffer<EventData>(10, EventDataComparer.Instance);
		private readonly object               m_packetsLock = new object();
		/// <summary>
		/// Per-source packet queues. Producers append under m_packetsLock, and the decode thread
		/// swaps the whole dictionary for an empty one, so it never reads a list that is still
		/// growing.
		/// </summary>
		private          Dictionary<TelemetryOutingTableSource, List<byte[]>> m_channelPackets = new Dictionary<TelemetryOutingTableSource, List<byte[]>>();
		private          Dictionary<TelemetryOutingTableSource, List<byte[]>> m_eventPackets   = new Dictionary<TelemetryOutingTableSource, List<byte[]>>();

		// Outing number lock
		private readonly object m_outingNumberLock = new object();

		// Concurrent
		private ConcurrentDictionary<RadioDecodeEngine, OutingRadio> m_radios = new ConcurrentDictionary<RadioDecodeEngine, OutingRadio>();

		// Callback and Telltale Callback locks
		private readonly HashSet<ITelltaleClient>                       m_clients         = new HashSet<ITelltaleClient>(new TelltaleClientComparer());
		/// <summary>
		/// Rate-complete callbacks. Entries are not null-checked, and a callback added twice is
		/// called twice.
		/// </summary>
		private readonly List<ITelemetryOutingCallback>                 m_callbacks       = new List<ITelemetryOutingCallback>();
		private readonly object                                         m_callbackLock    = new object();
		private readonly List<ITelltaleServiceCallback>                 m_telltaleCallbacks = new List<ITelltaleServiceCallback>();
		private readonly object                                         m_telltaleCallbackLock = new object();

		// Telltale lock
		private readonly object m_telltalesLock = new object();

		// Settings lock
		private readonly Dictionary<IWatchClient, MultiTelemetryChannelClient> m_combinedClients        = new Dictionary<IWatchClient, MultiTelemetryChannelClient>();
		/// <summary>
		/// Channels from the setup that are neither telemetry channels nor maths channels, keyed by
		/// name. They are fed through the device watch service rather than radio packets.
		/// </summary>
		private readonly Dictionary<string, TelemetryChannel>                  m_watchChannels          = new Dictionary<string, TelemetryChannel>();
		/// <summary>
		/// May hold the same watch more than once, because several requested ids or maths
		/// dependencies can resolve to one channel. For that reason subscriptions always pass
		/// Distinct().
		/// </summary>
		private readonly List<IWatchClient>                                    m_requestedWatchChannels = new List<IWatchClient>();

		/// <summary>
		/// Guid.Empty until SetSetupIdentifier; only the first non-empty identifier is kept.
		/// </summary>
		private          Guid                     m_setupIdentifier = Guid.Empty;
		private readonly Dictionary<string, Telltale> m_telltales       = new Dictionary<string, Telltale>();

		private const string s_source = "Telemetry Outing";
		private const int    s_1HzRate = 1;
		/// <summary>
		/// Property key used when the decoded outing number is sent to the telemetry sender.
		/// </summary>
		private const string s_outingNumber = "Outing number";

		#endregion

		#region Factory

		/// <summary>
		/// Counts outstanding Get calls. The outing is removed and disposed when Release brings it
		/// to zero.
		/// </summary>
		private int m_refCount = 0;

		/// <summary>
		/// Dummy outings are always new, are never registered in s_outings, and start with one
		/// reference. Otherwise, under s_outingsLock, an existing outing is reused or a new one is
		/// created and registered. With NewOutingOnOutingNumberChange, only an outing whose raw
		/// outing number matches is reused. For example, if key 5 already has an outing with raw
		/// number A, a call with key 5 and raw number B creates a second outing, and the first
		/// stays listed until it is released.
		/// </summary>
		internal static TelemetryOuting Get(TelemetryService telemetryService, ushort telemetryKey, OutingNumber outingNumber, bool isDummy, TelemetryOutingFixedParameters fixedParameters, TelemetryOutingDeviceParameters deviceParameters)
		{
			TelemetryOuting outing = null;
			object          lockObj = telemetryService.GetOutingSettingsLock();

			if (isDummy)
			{
				outing = new TelemetryOuting(telemetryService, lockObj, telemetryKey, outingNumber, fixedParameters, deviceParameters);
				outing.AddRef();
			}
			else
			{
				// This code assumes that GetOutingSettingsLock returns the same object for all telemetry
				// services subscribed to the same COM port!
				lock (s_outingsLock)
				{
					// If we want to start a new outing when the outing number of a given radio changes, we can only look at the last added outing, which must
					// have the same telemetry key.
					if ( fixedParameters.TelemetryOptions.NewOutingOnOutingNumberChange )
						outing = s_outings.LastOrDefault(o => o.TelemetryKey == telemetryKey && o.OutingNumber.RawNumber == outingNumber.RawNumber);
					else
					{
						// Without that option the most recently added outing for the key is
						// reused. Assigning its outing number may reset telltales and restart the
						// logger; see the OutingNumber setter.
						outing = s_outings.LastOrDefault(o => o.TelemetryKey == telemetryKey); 

						if ( outing != null ) 
							outing.OutingNumber = outingNumber;
					}

					// If there is no existing outing, create a new one.
					if ( outing == null )
					{
						outing = new TelemetryOuting(telemetryService, lockObj, telemetryKey, outingNumber, fixedParameters, deviceParameters);
						s_outings.Add(outing);
					}

					// Counted inside s_outingsLock, so a concurrent Release cannot remove and
					// dispose the outing between the lookup and this increment.
					outing.AddRef();
				}
			}

			return outing;
		}

		private int AddRef() => Interlocked.Increment(ref m_refCount);

		/// <summary>
		/// The decrement and the removal share s_outingsLock with Get, so an outing whose count
		/// reached zero can no longer be found and revived. Dispose runs after the lock is
		/// released. For a dummy outing the Remove finds nothing, but it is still disposed at zero.
		/// </summary>
		internal void Release()
		{
			bool removeFromOutings = false;

			lock (s_outingsLock)
			{
				if ( Interlocked.Decrement(ref m_refCount) == 0 )
				{
					s_outings.Remove(this);
					removeFromOutings = true;
				}
			}

			if (removeFromOutings) this.Dispose();
		}

		/// <summary>
		/// Creates a new instance of the TelemetryOuting class.
		/// </summary>
		private TelemetryOuting(TelemetryService telemetryService, object settingsLock, ushort telemetryKey, OutingNumber outingNumber, TelemetryOutingFixedParameters fixedParameters, TelemetryOutingDeviceParameters deviceParameters)
		{
			// Subscribes to the two option events that Dispose later unsubscribes. The logging
			// interval starts from the options' current value.
			m_telemetryService           = telemetryService;

			m_settingsLock = settingsLock;

			TelemetryKey = telemetryKey;
			m_outingNumber               = outingNumber;
			m_offloadProperties          = deviceParameters.OffloadProperties;
			m_deviceInfo                 = deviceParameters.DeviceInfo;

			m_pcPrivateDataSetCache      = fixedParameters.PCPrivateDataSetCache;
			m_receptionStatusBitFields   = fixedParameters.ReceptionStatusBitFields;

			m_channelDatabase            = fixedParameters.ChannelDatabase;
			m_offloadOptions             = fixedParameters.OffloadOptions;

			m_telemetryOptions           = fixedParameters.TelemetryOptions;
			m_telemetryOptions.LoggingModeChanged           += m_telemetryOptions_LoggingModeChanged;
			m_telemetryOptions.LoggingUpdateIntervalChanged += m_telemetryOptions_LoggingUpdateIntervalChanged;

			m_loggingInterval            = m_telemetryOptions.LoggingUpdateInterval;

			Initialize(fixedParameters);
		}

		/// <summary>
		/// Releases all managed and unmanaged resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Runs the base disposal first, then closes the wait handles, the logger and the
			// sender, and detaches from the options, the provider, the service and the radios.
			base.Dispose(disposing);

			if ( disposing )
			{
				// The wait handles are closed and nulled under m_shutdownLock, the lock every
				// Set of them also takes. So Set is never called on a closed handle.
				lock (m_shutdownLock)
				{
					// When the outing is disposed we need to close the
					// resources especially as there is a danger that the
					// receiving thread may be waiting for these waithandles
					// when it attempts to call OnDecodeSetup

					if (m_signalNewChannelData != null)
					{
						m_signalNewChannelData.Close();
						m_signalNewChannelData = null;
					}

					if (m_signalNewEventData  != null)
					{
						m_signalNewEventData.Close();
						m_signalNewEventData = null;
					}

					if (m_signalSetupRetrieved != null)
					{
						m_signalSetupRetrieved.Close();
						m_signalSetupRetrieved = null;
					}
					
					if (m_signalUpdateLoggedData != null)
					{
						m_signalUpdateLoggedData.Close();
						m_signalUpdateLoggedData = null;
					}
				}

				if ( m_telemetryLogger != null )
				{
					m_telemetryLogger.Dispose();
					m_telemetryLogger = null;
				}

				if ( m_telemetrySender != null )
				{
					m_telemetrySender.Dispose();
					m_telemetrySender = null;
				}

				if ( m_telemetryOptions != null )
				{
					m_telemetryOptions.LoggingModeChanged           -= m_telemetryOptions_LoggingModeChanged;
					m_telemetryOptions.LoggingUpdateIntervalChanged -= m_telemetryOptions_LoggingUpdateIntervalChanged;
				}

				// Going through the property setter detaches the provider events and unsubscribes
				// requested watches. The sender branch in the setter finds nothing, because the
				// sender was already disposed and nulled above.
				DataAnalysisProvider = null;

				m_telemetryService.RemoveOuting(this);

				lock (m_settingsLock)
				{
					// Sources are disposed under the settings lock, so no other settings-locked
					// method iterates them while they are torn down.
					foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
						source.Dispose();

					m_radios.Clear();
				}
			}
		}

		#endregion
		#region Radios

		/// <summary>
		/// Builds an OutingRadio; a dummy decode engine gets no sources. If the engine is already
		/// registered, the freshly built sources are disposed and false is returned. Otherwise, for
		/// a real radio, channels are created on the new sources when a valid setup is already
		/// decoded, and logging starts on them if the outing is logging. The logging mode is then
		/// re-evaluated, since this radio may be the first enabled one, and existing combined watch
		/// clients are attached.
		/// </summary>
		internal bool TryAddRadio(TelemetryOutingRadioParameters radioParameters)
		{
			bool isAdded = false;

			RadioDecodeEngine radio = radioParameters.Radio;

			OutingRadio outingRadio = new OutingRadio
			{
				Radio           = radio,
				Parameters      = radioParameters
			};

			bool isDummyDecodeEngine = radio is DummyDecodeEngine;

			if ( !isDummyDecodeEngine )
			{
				StatisticsOuting statisticsOuting = radio.StatisticsOuting;

				for (int i = 0; i < s_maxSourcesPerRadio; i++)
					outingRadio.Sources.Add(new TelemetryOutingTableSource(i, this, statisticsOuting));
			}

			if ( m_radios.TryAdd(radio, outingRadio) )
			{
				isAdded = true;

				if ( !isDummyDecodeEngine )
				{
					lock (m_settingsLock)
					{
						// The channels data set is only non-null after DecodePCPrivate. Null is
						// passed for the new-items collection here, unlike the decode path.
						if ( m_telemetryChannelsDataSet != null && m_telemetryChannelsDataSet.IsValid )
						{
							bool haveDataProtection = ComponentManager.Instance.CheckDataProtection(m_channelInformationDataSet.SetupProtectionCode);

							foreach (KeyValuePair<int, IEnumerable<string>> pair in m_telemetryChannelsDataSet.ChannelsByTable)
							{
								// Setup tables at index 4 or above have no source on a radio and
								// are skipped.
								if ( pair.Key < s_maxSourcesPerRadio )
									outingRadio.Sources[pair.Key].CreateTelemetryChannels(m_telemetryChannelsDataSet, m_channelInformationDataSet, pair.Value, haveDataProtection, null);
							}
						}

						if ( m_isLogging )
						{
							foreach ( TelemetryOutingTableSource source in outingRadio.Sources )
								source.StartLogging();
						}
					}
				}

				UpdateLoggingMode();

				// Watch clients connected earlier are added to every new source that carries their
				// channel, so they also receive this radio's data.
				foreach ( MultiTelemetryChannelClient client in m_combinedClients.Values )
				{
					foreach ( TelemetryOutingTableSource source in outingRadio.Sources )
					{
						if ( source.Channels.Contains(client.ChannelName) )
							source.AddClient(client);
					}
				}
			}
			else
			{
				foreach ( TelemetryOutingTableSource source in outingRadio.Sources )
					source.Dispose();
			}

			return isAdded; 
		}

		/// <summary>
		/// Removes the radio and, under m_packetsLock, drops its sources' queued packets and timing
		/// state so the decode thread no longer touches them. The sources are disposed after both
		/// locks are released.
		/// </summary>
		internal void RemoveRadio(RadioDecodeEngine radio)
		{
			OutingRadio outing;

			lock (m_settingsLock)
			{
				if ( m_radios.TryRemove(radio, out outing) )
				{
					lock (m_packetsLock)
					{
						foreach ( TelemetryOutingTableSource source in outing.Sources )
						{
							m_channelPackets.Remove(source);
							m_eventPackets.Remove(source);
							m_telemetryTiming.Remove(source);
						}
					}
				}
			}

			// TryRemove leaves outing null when the radio was not registered, so nothing is
			// disposed in that case.
			if ( outing != null )
			{
				foreach ( TelemetryOutingTableSource source in outing.Sources )
					source.Dispose();
			}
		}

		#endregion

		protected override string GetOutingThreadName() => string.Format(CultureInfo.InvariantCulture, "Telemetry Outing {0}", m_outingNumber);

		/// <summary>
		/// Registers each wait handle with the method the decode thread runs when it is set. Before
		/// a setup exists, the logging mode and sender are prepared here; after decoding,
		/// DecodePCPrivate starts them.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();

			AddDecodeFunction(m_signalSetupRetrieved, OnSetupRetrieved);
			AddDecodeFunction(m_signalNewChannelData, OnNewChannelData);
			AddDecodeFunction(m_signalNewEventData,   OnNewEventData);
			AddDecodeFunction(m_signalUpdateLoggedData, UpdateLoggedData);

			lock (m_settingsLock)
			{
				// If we don't have the setup, we can try updating the logging mode & creating the sender.
				// If we do have the setup, these get created when we decode the setup.
				UpdateLoggingMode();
				CreateTelemetrySender();
			}
		}

		internal ushort TelemetryKey { get; private set; }

		/// <summary>
		/// The setter only acts on a different value. If the previous number was decoded, the new
		/// one is decoded with the same byte order and compared by number. For example, old 12 and
		/// a new raw value decoding to 12 returns with no reset, while 13 sends "Outing number" =
		/// "13" to the sender. If the old number was never decoded, any new value counts as a
		/// change. OnOutingNumberChanged runs after m_outingNumberLock is released.
		/// </summary>
		private OutingNumber OutingNumber 
		{ 
			get { return m_outingNumber; }

			set
			{
				bool outingNumberChanged = false;

				lock (m_outingNumberLock)
				{
					if ( value != OutingNumber )
					{
						bool   hadBeenDecoded  = m_outingNumber.HasBeenDecoded;
						int    outingNumber    = m_outingNumber.Number;

						m_outingNumber = value;

						// Are the new outing number values the same as the old ones?
						if ( hadBeenDecoded )
						{
							m_outingNumber.Decode(m_isLittleEndian);

							// Nope, nothing to see here folks. Move along now.
							if ( m_outingNumber.Number == outingNumber )
								return;

							outingNumberChanged = true;

							if (m_telemetrySender != null)
								m_telemetrySender.UpdateProperties(new Dictionary<string, string>() { { s_outingNumber, m_outingNumber.Number.ToString(CultureInfo.InvariantCulture) } });
						}
						else
							outingNumberChanged = true;
					}
				}

				if ( outingNumberChanged )
					OnOutingNumberChanged();
			}
		}

		/// <summary>
		/// Resets every telltale and discards the logger so that StartLogging builds a new one
		/// carrying the current outing number. Logging is stopped and restarted only if it was
		/// running, followed by a logged data update.
		/// </summary>
		private void OnOutingNumberChanged()
		{
			lock (m_telltalesLock)
			{
				foreach (Telltale telltale in m_telltales.Values)
					telltale.Reset();
			}

			bool wasLogging = m_isLogging;

			if ( wasLogging )
				StopLogging();

			// Start a new logger with current outing number
			if ( m_telemetryLogger != null )
			{
				m_telemetryLogger.Dispose();
				m_telemetryLogger = null;
			}

			if ( wasLogging )
			{
				StartLogging();
				UpdateLoggedData();
			}
		}

		/// <summary>
		/// Snapshots the outing number under its lock and passes the two status callbacks. Interval
		/// logging is enabled only when the mode includes FixedInterval; the logger is then pushed
		/// to every source through SetTelemetryLogger.
		/// </summary>
		private void CreateTelemetryLogger()
		{
			OutingNumber outingNumber;

			lock (m_outingNumberLock)
				outingNumber = m_outingNumber;

			m_telemetryLogger = new TelemetryLogger(this, m_pcPrivateDataSetCache, m_telemetryService.DeviceCategoryCache, m_channelDatabase, m_offloadOptions, outingNumber, m_receptionStatusBitFields, m_telemetryLogger_UpdateLoggingStatus, m_telemetryLogger_UpdateLoggingFileName)
			{
				OffloadProperties         = m_offloadProperties,
				SerialNumber              = m_serialNumber,
				DeviceInformation         = m_deviceInfo,
				UpdateInterval            = m_loggingInterval,
				IsIntervalLoggingEnabled  = (m_loggingMode & LoggingMode.FixedInterval) == LoggingMode.FixedInterval
			}; 

			SetTelemetryLogger(m_telemetryLogger);
		}

		/// <summary>
		/// A sender is only created when a provider and a channel database exist and none is
		/// present. It sends every 0.5 seconds with interval logging enabled and an empty status
		/// callback. The decoded outing number, if any, is sent immediately. Sending starts only
		/// once the setup is decoded; before that DecodePCPrivate starts it.
		/// </summary>
		private void CreateTelemetrySender()
		{
			if ( m_telemetrySender == null && m_dataAnalysisProvider != null && m_channelDatabase != null )
			{
				OutingNumber outingNumber;

				lock (m_outingNumberLock)
					outingNumber = m_outingNumber;

				m_telemetrySender = new TelemetrySender(this, m_dataAnalysisProvider, m_pcPrivateDataSetCache, m_telemetryService.DeviceCategoryCache, m_channelDatabase, m_offloadOptions, m_serialNumber, outingNumber, m_receptionStatusBitFields, (state) => { }, m_offloadProperties, m_deviceInfo)
				{
					UpdateInterval           = TimeSpan.FromSeconds(0.5),
					IsIntervalLoggingEnabled = true
				};

				if (outingNumber.HasBeenDecoded)
					m_telemetrySender.UpdateProperties(new Dictionary<string, string>() { { s_outingNumber, outingNumber.Number.ToString(CultureInfo.InvariantCulture) } });

				SetTelemetrySender(m_telemetrySender);
			}

			if ( m_haveDecodedSetup )
				StartDataSending();
		}

		/// <summary>
		/// Hands the sender, or null, to every source and watch channel before the base class, all
		/// under the settings lock.
		/// </summary>
		internal override void SetTelemetrySender(TelemetrySender sender)
		{
			lock (m_settingsLock)
			{
				foreach (TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources))
					source.SetTelemetrySender(sender);

				foreach (TelemetryChannel channel in m_watchChannels.Values)
					channel.SetTelemetrySender(sender);
			}

			base.SetTelemetrySender(sender);
		}

		/// <summary>
		/// Pushes the logger to every radio source under the settings lock, then to the base class.
		/// </summary>
		internal override void SetTelemetryLogger(TelemetryLogger logger)
		{
			lock (m_settingsLock)
			{
				foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
					source.SetTelemetryLogger(logger);
			}

			base.SetTelemetryLogger(logger);
		}

		#region ITelemetryOutingService Members
		#region Callbacks

		public void Subscribe(ITelemetryOutingCallback callback)
		{
			lock (m_callbackLock)
				m_callbacks.Add(callback);
		}

		public void Unsubscribe(ITelemetryOutingCallback callback)
		{
			lock (m_callbackLock)
				m_callbacks.Remove(callback);
		}

		/// <summary>
		/// Returns a copy so callbacks run without m_callbackLock held and may subscribe or
		/// unsubscribe themselves.
		/// </summary>
		private IEnumerable<ITelemetryOutingCallback> GetCallbacks()
		{
			lock (m_callbackLock)
				return new List<ITelemetryOutingCallback>(m_callbacks);
		}

		#endregion
		#region Watches

		/// <summary>
		/// On the first connection, the client is wrapped once and added to every source whose
		/// channel set contains its channel name. A client already wrapped counts as connected.
		/// Only when no source carries the channel does the base class handle it, for example for
		/// watch channels.
		/// </summary>
		protected override void ConnectClientToSource(IWatchClient client)
		{
			if ( client == null )
				throw new ArgumentNullException(nameof(client));

			bool   isConnected = false;
			string name        = client.ChannelName;

			lock (m_settingsLock)
			{
				MultiTelemetryChannelClient combinedClient = null;

				if ( !m_combinedClients.TryGetValue(client, out combinedClient) )
				{
					foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
					{
						if ( source.Channels.Contains(name) )
						{
							isConnected = true;

							if ( combinedClient == null )
							{
								combinedClient = new MultiTelemetryChannelClient(client);
								m_combinedClients.Add(client, combinedClient);
							}

							source.AddClient(combinedClient);
						}
					}
				}
				else
					isConnected = true;
			}

			if ( !isConnected )
				base.ConnectClientToSource(client);
		}

		/// <summary>
		/// Does nothing after disposal. A wrapped client is removed from every source and
		/// forgotten; any other client is passed to the base class.
		/// </summary>
		protected override void DisconnectClientFromSource(IWatchClient client)
		{
			if ( client == null )
				throw new ArgumentNullException(nameof(client));

			if (IsDisposed) return;

			bool isDisconnected = false;

			lock (m_settingsLock)
			{
				MultiTelemetryChannelClient combinedClient = null;

				if ( m_combinedClients.TryGetValue(client, out combinedClient) )
				{
					isDisconnected = true;

					foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
						source.RemoveClient(combinedClient);

					m_combinedClients.Remove(client);
				}
			}

			if ( !isDisconnected )
				base.DisconnectClientFromSource(client);
		}
		#endregion
		#endregion
		#region ITelemetryOutingUpdateService Members

		internal void UpdateLoggedDataFile()
		{
			SetUnlessDisposed(ref m_signalUpdateLoggedData);
		}

		/// <summary>
		/// Sets the signal under m_shutdownLock, unless Dispose has already closed and nulled it.
		/// </summary>
		private void SetUnlessDisposed(ref AutoResetEvent signal)
		{
			lock (m_shutdownLock)
			{
				if (signal != null)
				{
					signal.Set();
				}
			}
		}

		/// <summary>
		/// Stores the number and forwards it to the current logger and sender, if any, so later
		/// ones are created with it too.
		/// </summary>
		internal void UpdateSerialNumber(int serialNumber)
		{
			lock (m_settingsLock)
			{
				m_serialNumber = serialNumber;

				if ( m_telemetryLogger != null )
					m_telemetryLogger.SerialNumber = serialNumber;

				if ( m_telemetrySender != null )
					m_telemetrySender.SerialNumber = serialNumber;
			}
		}

		/// <summary>
		/// Only a different instance is stored and forwarded; a value equal by reference or
		/// overloaded equality is ignored.
		/// </summary>
		internal void UpdateOffloadProperties(DeviceOffloadProperties properties)
		{
			lock (m_settingsLock)
			{
				if ( properties != m_offloadProperties )
				{
					m_offloadProperties = properties;

					if ( m_telemetryLogger != null )
						m_telemetryLogger.OffloadProperties = properties;

					if ( m_telemetrySender != null )
						m_telemetrySender.OffloadProperties = properties;
				}
			}
		}

		internal void UpdateDeviceInformation(DeviceInformation info)
		{
			lock (m_settingsLock)
			{
				if ( info != m_deviceInfo )
				{
					m_deviceInfo = info;

					if ( m_telemetryLogger != null )
						m_telemetryLogger.DeviceInformation = info;

					if ( m_telemetrySender != null )
						m_telemetrySender.DeviceInformation = info;
				}
			}
		}

		private void m_telemetryOptions_LoggingModeChanged(object sender, EventArgs e)
		{
			UpdateLoggingMode();
		}

		/// <summary>
		/// The outing is enabled when any registered radio is enabled; otherwise the mode becomes
		/// None and logging stops. Logging only starts once a setup identifier is known and the
		/// previous mode was None. For example, going from None to OnEvent with an identifier set
		/// calls StartLogging, while OnEvent to FixedInterval only updates the logger's interval
		/// flag.
		/// </summary>
		internal void UpdateLoggingMode()
		{
			lock (m_settingsLock)
			{
				IsEnabled = m_radios.Keys.Any(r => r.IsEnabled);

				LoggingMode loggingMode = IsEnabled ? m_telemetryOptions.LoggingMode : LoggingMode.None;
				bool        wasLogging  = m_loggingMode != LoggingMode.None;

				m_loggingMode = loggingMode;

				if ( loggingMode == LoggingMode.None )
					StopLogging();
				else if ( m_setupIdentifier != Guid.Empty )
				{
					if ( m_telemetryLogger != null )
						m_telemetryLogger.IsIntervalLoggingEnabled = (loggingMode & LoggingMode.FixedInterval) == LoggingMode.FixedInterval;
	
					if ( !wasLogging )
						StartLogging();
				}
			}
		}

		/// <summary>
		/// Keeps the stored interval in step with the options so a logger created later also gets
		/// it.
		/// </summary>
		private void m_telemetryOptions_LoggingUpdateIntervalChanged(object sender, EventArgs e)
		{
			lock (m_settingsLock)
			{
				m_loggingInterval = m_telemetryOptions.LoggingUpdateInterval;

				if ( m_telemetryLogger != null )
					m_telemetryLogger.UpdateInterval = m_loggingInterval;
			}
		}

		protected override void UpdateServices()
		{
			base.UpdateServices();

			lock (m_settingsLock)
			{
				foreach (TelemetryOutingRadioParameters parameters in m_radios.Values.Select(r => r.Parameters))
					parameters.UpdateServices();
			}
		}

		/// <summary>
		/// Forwards the logger's current file name to every radio's parameters.
		/// </summary>
		private void m_telemetryLogger_UpdateLoggingFileName(string fileName)
		{
			lock (m_settingsLock)
			{
				foreach (TelemetryOutingRadioParameters parameters in m_radios.Values.Select(r => r.Parameters))
					parameters.UpdateLoggingFileName(fileName);
			}
		}

		/// <summary>
		/// Radio parameters are told only about status changes that UpdateLoggingStatus accepted.
		/// </summary>
		private void m_telemetryLogger_UpdateLoggingStatus(LoggingStatus status)
		{
			if ( UpdateLoggingStatus(status) )
			{
				lock (m_settingsLock)
				{
					foreach (TelemetryOutingRadioParameters parameters in m_radios.Values.Select(r => r.Parameters))
						parameters.UpdateLoggingStatus(status);
				}
			}
		}

		/// <summary>
		/// Returns true when the stored status changed. For example, a current Starting status
		/// ignores Disabled and returns false, while a current Logging status takes Disabled and
		/// returns true.
		/// </summary>
		private bool UpdateLoggingStatus(LoggingStatus status)
		{
			bool update = false;

			// A Disabled status does not overwrite a busy state such as starting or updating the
			// file. From any other known state it does. An unknown previous state throws.
			if ( status != m_loggingStatus )
			{
				switch ( status )
				{
					case LoggingStatus.Disabled:
						switch ( m_loggingStatus )
						{
							case LoggingStatus.Starting:
							case LoggingStatus.UpdatingFile:
							case LoggingStatus.Stopping:
								break;

							case LoggingStatus.AwaitingData:
							case LoggingStatus.Logging:
							case LoggingStatus.Complete:
							case LoggingStatus.NoSetup:
							case LoggingStatus.AccessDenied:
							case LoggingStatus.PathContainsInvalidCharacters:
							case LoggingStatus.PathTooLong:
							case LoggingStatus.DestinationDirectoryDoesNotExist:
							case LoggingStatus.FileAlreadyExists:
							case LoggingStatus.InvalidPath:
							case LoggingStatus.FailedToCreateFile:
							case LoggingStatus.FileLocked:
								update = true;
								m_loggingStatus = status;
								break;

							default:
								throw new UnexpectedEnumValueException(nameof(LoggingStatus), (int)m_loggingStatus, typeof(LoggingStatus));
						}
						break;

					// Any status other than Disabled always replaces the current one.
					default:
						update = true;
						m_loggingStatus = status;
						break;
				}
			}

			return update;
		}

		#endregion
		#region ITelemetryOutingControlService Members

		internal string DeviceName { get; private set; }

		internal int SerialNumber
		{
			get { return m_serialNumber; }
		}

		/// <summary>
		/// Swapping the provider detaches the old one's events and watch requests and disposes the
		/// current sender. It then attaches the new provider and creates a sender for it; setting
		/// null leaves the outing with no sender.
		/// </summary>
		internal TelemetryProvider DataAnalysisProvider
		{
			set
			{
				lock (m_settingsLock)
				{
					if ( value != m_dataAnalysisProvider )
					{
						if ( m_dataAnalysisProvider != null )
						{
							m_dataAnalysisProvider.ChannelIdsChanged       -= m_dataAnalysisProvider_ChannelIdsChanged;
							m_dataAnalysisProvider.RequestedChannelsChanged -= m_dataAnalysisProvider_RequestedChannelsChanged;

							if ( m_deviceWatchService != null)
								m_deviceWatchService.Unsubscribe(m_requestedWatchChannels.Distinct());

							m_requestedWatchChannels.Clear();
						}

						if ( m_telemetrySender != null )
						{
							SetTelemetrySender(null);
							m_telemetrySender.Dispose();
							m_telemetrySender = null;
						}

						m_dataAnalysisProvider = value;

						if ( m_dataAnalysisProvider != null )
						{
							m_dataAnalysisProvider.ChannelIdsChanged       += m_dataAnalysisProvider_ChannelIdsChanged;
							m_dataAnalysisProvider.RequestedChannelsChanged += m_dataAnalysisProvider_RequestedChannelsChanged;

							CreateTelemetrySender();
						}
					}
				}
			}
		}

		/// <summary>
		/// Resets the ids on every source and watch channel, then in the base class. Unlike the
		/// setters, it takes no settings lock.
		/// </summary>
		internal override void ResetDataAnalysisIds()
		{
			foreach (TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources))
				source.ResetDataAnalysisIds();

			foreach ( TelemetryChannel channel in m_watchChannels.Values )
				channel.ResetDataAnalysisId();

			base.ResetDataAnalysisIds();
		}

		/// <summary>
		/// The id-to-name map may have changed, so the whole requested list is rebuilt from the
		/// provider's requested channels and resubscribed.
		/// </summary>
		private void m_dataAnalysisProvider_ChannelIdsChanged(object sender, EventArgs e)
		{
			lock (m_settingsLock)
			{
				if ( m_deviceWatchService != null )
					m_deviceWatchService.Unsubscribe(m_requestedWatchChannels.Distinct());

				m_requestedWatchChannels.Clear();

				if ( m_dataAnalysisProvider != null )
					m_requestedWatchChannels.AddRange(FindWatchChannels(m_dataAnalysisProvider.RequestedChannels));

				if ( m_deviceWatchService != null )
					m_deviceWatchService.Subscribe(m_requestedWatchChannels.Distinct());
			}
		}

		/// <summary>
		/// Works out which watches actually change. Removed ids only count for watches currently
		/// requested, and List.Remove drops one occurrence per removed id. For example, if W was
		/// requested by two ids, the list holds W twice; removing one id leaves W listed, so W is
		/// excluded from the unsubscribe set. Added watches already present before the change are
		/// not subscribed again. The service calls happen outside the settings lock.
		/// </summary>
		private void m_dataAnalysisProvider_RequestedChannelsChanged(object sender, RequestedChannelsChangedEventArgs e)
		{
			IEnumerable<IWatchClient> removedWatches, addedWatches;
			IWatchService             watchService;

			lock (m_settingsLock)
			{
				removedWatches = e.RemovedIds == null ? Enumerable.Empty<IWatchClient>() : FindWatchChannels(e.RemovedIds).Intersect(m_requestedWatchChannels).ToList();
				addedWatches   = e.AddedIds   == null ? Enumerable.Empty<IWatchClient>() : FindWatchChannels(e.AddedIds).ToList();

				List<IWatchClient> old = m_requestedWatchChannels.ToList();

				foreach ( IWatchClient client in removedWatches )
					m_requestedWatchChannels.Remove(client);

				foreach ( IWatchClient client in addedWatches )
					m_requestedWatchChannels.Add(client);

				removedWatches = removedWatches.Distinct().Except(m_requestedWatchChannels).ToList();
				addedWatches   = addedWatches.Distinct().Except(old).ToList();

				watchService = m_deviceWatchService;
			}

			if ( watchService != null )
			{
				if ( addedWatches.Any() || removedWatches.Any() )
				{
					Log.Add(Severity.Debug, s_source, "Telemetry Client watch requests changed. Added {0}, Removed {1}", addedWatches.Count(), removedWatches.Count());

					// Unsubscribe and subscribe run inside one change scope of the watch service.
					using (watchService.GetChangeScope())
					{
						watchService.Unsubscribe(removedWatches);

						watchService.Subscribe(addedWatches);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Before a setup is decoded, the oldest packets of this source are dropped while the total
		/// exceeds 10 MiB. For example, queued packets of 6, 3 and 2 MiB total 11 MiB; the 6 MiB
		/// packet is dropped, leaving 5 MiB. After decoding there is no cap, since the decode
		/// thread drains the queue.
		/// </summary>
		internal void AddChannelPacket(RadioDecodeEngine radio, int tableIndex, byte[] packet)
		{
			OutingRadio outingRadio;

			if ( m_radios.TryGetValue(radio, out outingRadio) )
			{
				// tableIndex must be below the radio's source count, which is 4 for a real radio
				// and 0 for a dummy one. Otherwise the packet is skipped.
				TelemetryOutingTableSource source = tableIndex < outingRadio.Sources.Count ? outingRadio.Sources[tableIndex] : null;

				if ( source != null )
				{
					lock (m_packetsLock)
					{
						List<byte[]> packets;
					
						if ( !m_channelPackets.TryGetValue(source, out packets) )
						{
							packets = new List<byte[]>();
							m_channelPackets.Add(source, packets);
						}

						packets.Add(packet);

						// Read by OnPerformPeriodicTasks to decide whether the radio is still
						// connected.
						source.LastPacketTime = DateTime.UtcNow;

						if ( !m_haveDecodedSetup )
						{
							int bytes = packets.Sum(p => p.Length);

							while ( bytes > s_maxCachedChannelDataBytes )
							{
								bytes -= packets[0].Length;
								packets.RemoveAt(0);
							}
						}
					}

					// Wakes the decode thread after m_packetsLock is released; repeated signals
					// before it runs collapse into one pass over the queue.
					SetUnlessDisposed(ref m_signalNewChannelData);
				}
			}
		}
		
		internal void AddEventPacket(RadioDecodeEngine radio, int tableIndex, byte[] packet)
		{
			OutingRadio outingRadio;

			if ( m_radios.TryGetValue(radio, out outingRadio) )
			{
				// Same bounds rule as for channel packets: a dummy radio has no sources, so every
				// packet from it is skipped.
				TelemetryOutingTableSource source = tableIndex < outingRadio.Sources.Count ? outingRadio.Sources[tableIndex] : null;

				if ( source != null )
				{
					lock (m_packetsLock)
					{
						List<byte[]> packets;
					
						if ( !m_eventPackets.TryGetValue(source, out packets) )
						{
							packets = new List<byte[]>();
							m_eventPackets.Add(source, packets);
						}

						packets.Add(packet);

						source.LastPacketTime = DateTime.UtcNow;

						// Same trimming as for channel packets, but with the 5 MiB event cap.
						if ( !m_haveDecodedSetup )
						{
							int bytes = packets.Sum(p => p.Length);

							while ( bytes > s_maxCachedEventDataBytes )
							{
								bytes -= packets[0].Length;
								packets.RemoveAt(0);
							}
						}
					}

					SetUnlessDisposed(ref m_signalNewEventData);
				}
			}
		}

		/// <summary>
		/// Returns a scope holding the settings lock until it is disposed; because it uses Monitor,
		/// it must be disposed on the thread that obtained it.
		/// </summary>
		internal IDisposable ObtainSettingsLock() => new LockScope(m_settingsLock);

		/// <summary>
		/// Empty identifiers are ignored, and only the first non-empty one is kept and signalled.
		/// Later identifiers, even different ones, have no effect.
		/// </summary>
		internal void SetSetupIdentifier(Guid setupIdentifier)
		{
			if ( setupIdentifier == Guid.Empty )
				return;

			lock (m_settingsLock)
			{
				if ( m_setupIdentifier != Guid.Empty )
					return;

				m_setupIdentifier = setupIdentifier;
				SetUnlessDisposed(ref m_signalSetupRetrieved);
			}
		}

		/// <summary>
		/// Runs at most once per second and is skipped when the settings lock is busy; the
		/// timestamp only advances when the lock is taken. Dummy radios are skipped. After the
		/// setup is decoded, a radio none of whose sources updated gets UpdateTimeout. A radio is
		/// connected when any source received a packet within 20 seconds; LastPacketTime equal to
		/// DateTime.MaxValue does not count. For example, a last packet at 12:00:00 seen at
		/// 12:00:21 means disconnected, and OnDisconnected is called if the radio reported
		/// connected.
		/// </summary>
		protected override void OnPerformPeriodicTasks()
		{
			base.OnPerformPeriodicTasks();

			DateTime utcNow = DateTime.UtcNow;

			// It is somewhat unimportant to check this every time we perform periodic tasks. Thus
			// we dont need to check outing timeouts and radio states regularly.
			if ((utcNow - m_lastPeriodicTask).TotalSeconds < 1 || !Monitor.TryEnter(m_settingsLock))
				return;

			m_lastPeriodicTask = utcNow;
			try
			{
				foreach ( OutingRadio outingRadio in m_radios.Values )
				{
					if ( outingRadio.Radio as DummyDecodeEngine != null )
						continue;

					if ( m_haveDecodedSetup )
					{
						bool     sourceUpdated = false;

						foreach ( TelemetryOutingTableSource source in outingRadio.Sources )
							sourceUpdated |= source.PerformPeriodicTasks();

						if ( !sourceUpdated )
							outingRadio.Parameters.UpdateTimeout();
					}

					bool connected = outingRadio.Sources.Any(s => s.LastPacketTime != DateTime.MaxValue && utcNow <= s.LastPacketTime + s_idleTime);

					if ( connected != outingRadio.Radio.IsConnected )
					{
						if ( connected )
						{
							outingRadio.Parameters.OnConnected();
						}
						else
						{
							outingRadio.Parameters.OnDisconnected();
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(m_settingsLock);
			}
		}

		#region Decoding

		/// <summary>
		/// Runs on the decode thread when a setup identifier arrives. Old telltales and channels
		/// are cleared before decoding, because decoding recreates them from the new setup. The
		/// outing is then registered with the service and services are updated, clients are told if
		/// the lap number telltale name changed, and finally the packets queued before the setup
		/// are decoded.
		/// </summary>
		private void OnSetupRetrieved()
		{
			// If we've already got telltales, we need to remove them since we are about
			// to decode our setup. Resetting to zero first is a more local reset, rather
			// than the global OnOutingNumberChanged.
			if ( m_telltales.Any() )
			{
				base.Unsubscribe(m_telltales.Values);
				m_telltales.Clear();
			}

			// Same for channels - remove old ones here prior to Decodeing, because decoding
			// will recreate the channels based on the new setup information.
			lock (m_settingsLock)
			{
				foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
					source.ClearChannels();
			}

			m_lapNumberTelltale = null;
			// The old lap number telltale name is captured so it can be compared after decoding.
			string     lapNumberTelltale = LapNumberTelltale;

			m_validityTelltale      = null;
			m_outingNumberTelltale  = null;

			// In the case of a null Setup PCPrivate, just have no channels and no telltales defined.
			DecodePCPrivate();

			// Create the outing if this is the first decode & update services
			m_telemetryService.AddOuting(this);

			UpdateServices();

			// If lap number telltale has changed, let the clients know - outing number is done internally
			if (lapNumberTelltale != LapNumberTelltale)
			{
				foreach (ITelltaleServiceCallback callback in GetTelltaleCallbacks())
					callback.OnLapNumberTelltaleChanged();
			}

			// Process data already received
			OnNewChannelData();
			OnNewEventData();
		}

		/// <summary>
		/// Returns without effect when the cache holds no data set for the identifier. The byte
		/// order and outing number are decoded first, then channels and watch channels are built
		/// and m_haveDecodedSetup is set under the settings lock. After that come channel
		/// announcement, logging, sending, watch subscriptions and telltales. A FileFormatException
		/// drops the cached set so it is not opened again; the stream is nulled so the finally
		/// block does not dispose it twice.
		/// </summary>
		private void DecodePCPrivate()
		{
			Stream stream = null;

			// Don't try to decode if no setup yet.
			if ( !m_pcPrivateDataSetCache.TryOpenDataSetRead(m_setupIdentifier, out stream) )
				return;

			try
			{
				using (IDataSetStore dss = DataSetStoreOperations.GetPCPrivateDataSetStore(stream))
				{
					SetupInformationDataSet setupInfo = new SetupInformationDataSet(dss);

					m_isLittleEndian = setupInfo.IsLittleEndian;
					DeviceName       = setupInfo.DeviceName;

					lock (m_outingNumberLock)
						m_outingNumber.Decode(m_isLittleEndian);

					Dictionary<string, IChannelInformation> newItems = new Dictionary<string, IChannelInformation>();

					lock (m_settingsLock)
					{
						m_eventDecodeDataSet        = new EventDecodeDataSet(dss);
						m_telemetryChannelsDataSet  = new TelemetryChannelsDataSet(dss);
						m_channelInformationDataSet = new ChannelInformationDataSet(dss);

						CreateTelemetryChannels(ref newItems);
						CreateWatchChannels();

						m_haveDecodedSetup = true;
					}

					if ( newItems.Any() )
						ChangeChannels(newItems, Enumerable.Empty<string>());

					lock (m_settingsLock)
					{
						StartLogging();
						StartDataSending();

						if ( m_deviceWatchService != null )
							m_deviceWatchService.Subscribe(m_requestedWatchChannels.Distinct());
					}

					CreateTelltales(new TelltalesDataSet(dss));
				}
			}
			catch (FileFormatException fileFormatException)
			{
				stream.Dispose();
				stream = null;

				m_pcPrivateDataSetCache.Remove(m_setupIdentifier);

				Log.Add(Severity.Error, s_source, "Setup corrupt: {0}", fileFormatException.Message);
			}
			catch (IOException e)
			{
				Log.Add(Severity.Error, s_source, "Failed to decode setup: {0}", e.Message);
			}
			finally
			{
				if (stream != null)
					stream.Dispose();
			}
		}

		/// <summary>
		/// For each table index in the setup, creates channels on that table's source of every
		/// radio, filling newItems. Dummy radios have no sources, so the count check skips them.
		/// Bit fields are refreshed even when no tables are listed.
		/// </summary>
		private void CreateTelemetryChannels(ref Dictionary<string, IChannelInformation> newItems)
		{
			if ( m_telemetryChannelsDataSet != null && m_telemetryChannelsDataSet.IsValid )
			{
				if ( m_telemetryChannelsDataSet.HasTelemetryLoggingUpdateTrigger )
					m_telemetryLoggingUpdateTrigger = m_telemetryChannelsDataSet.TelemetryLoggingUpdateTrigger;

				// Update bit fields even if for some reason no channels are defined.
				UpdateBitFields(m_telemetryChannelsDataSet.TelemetryReceptionStatus, m_receptionStatusBitFields, m_channelInformationDataSet.BitFields);

				bool haveDataProtection = ComponentManager.Instance.CheckDataProtection(m_channelInformationDataSet.SetupProtectionCode);

				lock (m_settingsLock)
				{
					foreach (KeyValuePair<int, IEnumerable<string>> pair in m_telemetryChannelsDataSet.ChannelsByTable)
					{
						foreach (List<TelemetryOutingTableSource> sources in m_radios.Values.Select(r => r.Sources))
						{
							int tablesPerRadio = sources.Count;
							if (pair.Key >= tablesPerRadio) continue;

							sources[pair.Key].CreateTelemetryChannels(m_telemetryChannelsDataSet, m_channelInformationDataSet, pair.Value, haveDataProtection, newItems);
						}
					}
				}
			}
		}

		private void CreateWatchChannels()
		{
			// Channels carried by telemetry are skipped so that no channel is both a telemetry
			// channel and a watch channel.
			bool telemetryValid = m_telemetryChannelsDataSet != null && m_telemetryChannelsDataSet.IsValid;

			foreach (KeyValuePair<string, ChannelInformation> pair in m_channelInformationDataSet.Channels)
			{
				string             name = pair.Key;
				ChannelInformation info = pair.Value;

				if ( telemetryValid && m_telemetryChannelsDataSet.Contains(name) )
					continue;

				// Only channel types ordered before Math become watch channels. Maths channels
				// are resolved through their dependencies instead.
				if ( info.ChannelType < ChannelType.Math )
					m_watchChannels.Add(name, CreateWatchChannel(info));
			}
		}

		/// <summary>
		/// Lazily maps each data analysis id to watches. The id is truncated to its low 16 bits;
		/// for example, 0x10005 becomes channel id 5. That id is then looked up by value in the
		/// provider's channel id map, and names that are not found yield nothing. Because the
		/// result is lazy, callers materialise it inside the settings lock.
		/// </summary>
		private IEnumerable<IWatchClient> FindWatchChannels(IEnumerable<long> dataAnalysisIds)
		{
			if ( dataAnalysisIds == null )
				yield break;

			Dictionary<string, ushort> ids = m_dataAnalysisProvider?.ChannelIds;

			if ( ids != null )
			{
				foreach (long dataAnalysisId in dataAnalysisIds)
				{
					ushort channelId = (ushort)dataAnalysisId;

					KeyValuePair<string, ushort> id = ids.FirstOrDefault(pair => pair.Value == channelId);

					if ( id.Key != null )
					{
						foreach ( IWatchClient watch in FindWatchChannels(id.Key) )
							yield return watch;
					}
				}
			}
		}

		/// <summary>
		/// A known watch channel yields itself, and a maths channel yields the watches of its
		/// dependencies recursively. Any other name yields nothing.
		/// </summary>
		private IEnumerable<IWatchClient> FindWatchChannels(string name)
		{
			TelemetryChannel channel;

			if ( m_watchChannels.TryGetValue(name, out channel) )
				yield return channel;
			else
			{
				if ( m_channelInformationDataSet != null )
				{
					ChannelInformation info;

					if ( m_channelInformationDataSet.Channels.TryGetValue(name, out info) )
					{
						// A maths channel has no watch of its own. It resolves to the watches of
						// the channels its expression depends on, recursively.
						if ( info.ChannelType == ChannelType.Math )
						{ 
							StringCollection dependencies = new StringCollection();
							info.Pcode.GetDependencies(ref dependencies);

							foreach ( string dependency in dependencies )
							{
								foreach ( IWatchClient watch in FindWatchChannels(dependency) )
									yield return watch;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing to sources, base class or logger when the mode is None. Otherwise it starts
		/// them, creating the logger on first use. The logger is started with the current
		/// identifier, which may still be Guid.Empty. The logger's interval flag is updated in
		/// either case.
		/// </summary>
		protected override void StartLogging()
		{
			lock (m_settingsLock)
			{
				LoggingMode mode = m_loggingMode;

				if ( mode != LoggingMode.None )
				{
					foreach (TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources))
						source.StartLogging();

					base.StartLogging();

					if ( m_telemetryLogger == null )
						CreateTelemetryLogger();

					// Pass in the current identifier, we might not have decoded setup yet!
					m_telemetryLogger.Start(m_setupIdentifier);

					m_isLogging = true;
				}

				if ( m_telemetryLogger != null )
					m_telemetryLogger.IsIntervalLoggingEnabled = (mode & LoggingMode.FixedInterval) == LoggingMode.FixedInterval;
			}
		}

		/// <summary>
		/// Only acts while logging. The logger is stopped but kept, so a later StartLogging reuses
		/// it.
		/// </summary>
		protected override void StopLogging()
		{
			lock (m_settingsLock)
			{
				if ( m_isLogging )
				{
					foreach (TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources))
						source.StopLogging();

					base.StopLogging();

					if ( m_telemetryLogger != null )
						m_telemetryLogger.Stop();

					m_isLogging = false;
				}
			}
		}

		/// <summary>
		/// Starts the sender, if one exists, with the current setup identifier.
		/// </summary>
		private void StartDataSending()
		{
			lock (m_settingsLock)
			{
				if ( m_telemetrySender != null )
					m_telemetrySender.Start(m_setupIdentifier);
			}
		}

		private void StopDataSending()
		{
			lock (m_settingsLock)
			{
				if ( m_telemetrySender != null )
					m_telemetrySender.Stop();
			}
		}

		/// <summary>
		/// Does nothing when the data set is invalid. Each telltale is registered by channel name
		/// and matched against the lap, outing number and validity names. Only telltales whose
		/// channel is in AvailableChannels are subscribed to data. TelltalesChanged is raised while
		/// m_telltalesLock is held.
		/// </summary>
		private void CreateTelltales(TelltalesDataSet telltalesDataSet)
		{
			if ( telltalesDataSet.IsValid )
			{
				Interlocked.Exchange(ref m_lapNumberTelltaleName,  telltalesDataSet.LapNumberTelltaleName);
				Interlocked.Exchange(ref m_outingNumberTelltaleName, telltalesDataSet.OutingNumberTelltaleName);
				m_validityTelltaleName =             telltalesDataSet.ValidityTelltaleName;

				lock (m_telltalesLock)
				{
					foreach ( TelltaleInformationItem item in telltalesDataSet.Telltales.Values )
					{
						Telltale telltale = new Telltale(new TelltaleInformation(item.TelltaleChannelName, item.TelltaleChannelQuantity, item.UserUnit));
	
						m_telltales.Add(item.TelltaleChannelName, telltale);

						if ( item.TelltaleChannelName == m_lapNumberTelltaleName )
							m_lapNumberTelltale      = telltale;
						else if ( item.TelltaleChannelName == m_outingNumberTelltaleName )
							m_outingNumberTelltale   = telltale;
						else if ( item.TelltaleChannelName == m_validityTelltaleName )
							m_validityTelltale       = telltale;
					}

					if ( m_telltales.Any() )
					{
						base.Subscribe(m_telltales.Values.Where(telltale => AvailableChannels.ContainsKey(telltale.ChannelName)));

						OnTelltalesChanged();
					}
				}
			}
		}

		/// <summary>
		/// Before a setup is decoded, nothing is done and packets stay queued. Otherwise every
		/// queued packet is decoded into its source, and each source is told whether any packet
		/// updated it. If any source updated, the logged data is refreshed.
		/// </summary>
		private void OnNewChannelData()
		{
			if ( m_haveDecodedSetup )
			{
				Dictionary<TelemetryOutingTableSource, List<byte[]>> channelPackets = new Dictionary<TelemetryOutingTableSource, List<byte[]>>();

				bool updated = false;

				lock (m_settingsLock)
				{
					// Swap the packet list around. This is required, because we cannot be sure
					// that all channels will have attempted to decode - this meant that the packet
					// list that we had before would have been cleared at the next packet, miskeying
					// some of the channels below. Now we will always start with a clear list.
					lock (m_packetsLock)
					{
						Dictionary<TelemetryOutingTableSource, List<byte[]>> temp = m_channelPackets;

						m_channelPackets = channelPackets;
						channelPackets    = temp;
					}

					foreach ( KeyValuePair<TelemetryOutingTableSource, List<byte[]>> pair in channelPackets )
					{
						bool             sourceUpdated = false;
						TelemetryOutingTableSource source        = pair.Key;

						foreach (byte[] packet in pair.Value)
							sourceUpdated |= source.AddPacket(packet, m_isLittleEndian);

						source.Update(sourceUpdated);

						updated |= sourceUpdated;
					}
				}

				// If any data has been added to the same second as the same previously sent, resend the same file so new data is included.
				if ( updated )
					UpdateLoggedData();
			}
		}

		/// <summary>
		/// Each packet holds a ulong time, a uint event id, an int table index and a 16-byte ASCII
		/// source, followed by a payload decoded by the event decode data set. The table index
		/// written into the event comes from the packet, not from the source key. Events already in
		/// the ten-entry cache are skipped. A trigger event, possible only in OnEvent mode, begins
		/// a coverage region at its time; at most one logged data update follows the whole batch.
		/// </summary>
		private void OnNewEventData()
		{
			if ( m_haveDecodedSetup )
			{
				bool wasUpdated = false;

				Dictionary<TelemetryOutingTableSource, List<byte[]>> eventPackets = new Dictionary<TelemetryOutingTableSource, List<byte[]>>();

				bool     enableEventTriggeredLogging;

				lock (m_settingsLock)
				{
					enableEventTriggeredLogging = (m_loggingMode & LoggingMode.OnEvent) == LoggingMode.OnEvent;

					lock (m_packetsLock)
					{
						Dictionary<TelemetryOutingTableSource, List<byte[]>> temp = m_eventPackets;

						m_eventPackets = eventPackets;
						eventPackets    = temp;
					}
				}

				foreach ( KeyValuePair<TelemetryOutingTableSource, List<byte[]>> pair in eventPackets )
				{
					foreach ( byte[] packet in pair.Value )
					{
						using ( Stream s = new MemoryStream(packet, false) )
						{
							ByteReader reader    = new ByteReader(s, m_isLittleEndian);
							ulong      time      = reader.Read<ulong>();
							uint       eventId   = reader.Read<uint>();
							int        tableIndex= reader.Read<int>();

							string src;

							try
							{
								// A source that is not valid ASCII is logged and replaced with a
								// placeholder, so the rest of the event is still decoded.
								src = reader.ReadAsciiString(16);
							}
							catch ( DecoderFallbackException )
							{
								Log.Add(Severity.Warning, s_source, "Failed to decode the source of event 0x{0:X8} - the data does not represent a valid ASCII string", eventId);
								src = "{Invalid}";
							}


							string name;
							byte[] data;
							string stringData;
							bool   success = m_eventDecodeDataSet.Decode(eventId, reader, out stringData, out name, out data);
							// The packet time is converted to the time base used in EventData and
							// coverage regions.
							long   pdsTime = Time.PartialSecondsToPdsTime(time);

							EventData eventData = new EventData(eventId, stringData, pdsTime, tableIndex, src, name, data);

							// We only want to log unique events!?
							if ( !m_eventCache.Contains(eventData) )
							{
								bool isTrigger = enableEventTriggeredLogging && m_telemetryLoggingUpdateTrigger.HasValue && m_telemetryLoggingUpdateTrigger.Value == eventId;

								if ( isTrigger )
								{
									wasUpdated = true;
								}

								if ( m_telemetryLogger != null )
									m_telemetryLogger.AddEventData(eventData);

								lock (m_settingsLock)
								{
									if ( m_telemetrySender != null )
										m_telemetrySender.AddEventData(eventData);
								}

								m_eventCache.Add(eventData);
								
								// If we're logging on event, make sure we create a new coverage region at each trigger event!
								if ( isTrigger )
									BeginNewCoverageRegion(pdsTime);

								if ( !success )
									Log.Add(Severity.Warning, s_source, "Failed to fully decode data for event 0x{0:X8} (name: \"{1}\", time: {2}", eventId, stringData, pdsTime);
							}
						}
					}
				}

				// Outside of the iterations (which could contain events that require an update) attempt to update.
				if (wasUpdated)
					UpdateLoggedData();
			}
		}

		/// <summary>
		/// Sources first, then the base class, then the logger, so the logger writes data that the
		/// sources have already flushed.
		/// </summary>
		protected override void UpdateLoggedData()
		{
			lock (m_settingsLock)
			{
				foreach ( TelemetryOutingTableSource source in m_radios.Values.SelectMany(r => r.Sources) )
					source.UpdateLogging();
			}

			base.UpdateLoggedData();

			if ( m_telemetryLogger != null )
				m_telemetryLogger.UpdateData();
		}

		/// <summary>
		/// If a setup was decoded, the remaining queued packets are decoded before logging and
		/// sending stop, so closing the outing does not lose them.
		/// </summary>
		protected override void OnOutingClosing()
		{
			base.OnOutingClosing();

			if ( m_haveDecodedSetup )
			{
				// Process leftover unchanged packets that need to be decoded.
				OnNewChannelData();
				OnNewEventData();

				lock (m_settingsLock)
				{
					// Terminate Logging and data sending
					StopLogging();
					StopDataSending();
				}
			}
		}

		#endregion
		#region Decode Helpers

		/// <summary>
		/// Telemetry channels log through the logger current at creation time; watch channels get
		/// no logger and always use rate 10.
		/// </summary>
		internal TelemetryChannel CreateTelemetryChannel(ChannelInformation info, int rate, bool isExplicitlySentDiagnostic)
			=> CreateChannel(info, rate, isExplicitlySentDiagnostic, m_telemetryLogger);

		internal TelemetryChannel CreateWatchChannel(ChannelInformation info)
			=> CreateChannel(info, s_maximumUpdateRate, false, null);

		/// <summary>
		/// Picks one channel class for each raw data type and throws for any other type. The sender
		/// current at creation time is passed in; later changes reach the channel through
		/// SetTelemetrySender.
		/// </summary>
		private TelemetryChannel CreateChannel(ChannelInformation info, int rate, bool isExplicitlySentDiagnostic, TelemetryLogger logger) 
		{
			TelemetryChannel channel;

			TelemetryChannelInformation extendedInfo = new TelemetryChannelInformation(info, isExplicitlySentDiagnostic);

			switch (info.RawDataType)
			{
				case DataType.F64:        channel = new DoubleTelemetryChannel(logger,          m_telemetrySender, extendedInfo, rate); break;
				case DataType.F32:         channel = new FloatTelemetryChannel(logger,           m_telemetrySender, extendedInfo, rate); break;
				case DataType.S32: channel = new IntegerTelemetryChannel(logger,         m_telemetrySender, extendedInfo, rate); break;
				case DataType.S16:   channel = new ShortTelemetryChannel(logger,           m_telemetrySender, extendedInfo, rate); break;
				case DataType.S8:    channel = new SignedByteTelemetryChannel(logger,      m_telemetrySender, extendedInfo, rate); break;
				case DataType.U32: channel = new UnsignedIntegerTelemetryChannel(logger,m_telemetrySender, extendedInfo, rate); break;
				case DataType.U16: channel = new UnsignedShortTelemetryChannel(logger,  m_telemetrySender, extendedInfo, rate); break;
				case DataType.U8:  channel = new ByteTelemetryChannel(logger,            m_telemetrySender, extendedInfo, rate); break;
				default: throw new UnexpectedEnumValueException(nameof(ChannelInformation.RawDataType), (int)info.RawDataType, typeof(DataType));
			}

			return channel;
		}

		/// <summary>
		/// Timing is kept per source. A call for an earlier second is ignored, and a later second
		/// resets LastRate. Rates below 10 always notify callbacks. At 10 or above, a new lowest
		/// rate sends immediately and sets a countdown of rate / 10, and further calls at that rate
		/// count down to the next send. For example, a first 20 Hz call sends and sets the
		/// countdown to 2; the next call counts to 1 with no send, and the one after counts to 0
		/// and sends. Completing 1 Hz also updates telltales.
		/// </summary>
		internal void OnSignalCompletedRate(TelemetryOutingTableSource table, int second, int rate, bool isHighestRate)
		{
			TelemetryTiming timing = null;

			lock (m_packetsLock)
			{
				if ( !m_telemetryTiming.TryGetValue(table, out timing) )
				{
					timing = new TelemetryTiming();
					m_telemetryTiming[table] = timing;
				}
			}

			if ( second >= timing.LastSecond )
			{
				if ( second > timing.LastSecond )
				{
					timing.LastRate   = 0;
					timing.LastSecond = second;
				}

				if ( rate > timing.LastRate )
				{
					// The sender is refreshed for every qualifying rate, before the throttle
					// decision.
					if ( m_telemetrySender != null )
						m_telemetrySender.UpdateData();
				
					bool shouldSendUpdate;

					bool isMaximum = rate >= s_maximumUpdateRate;

					if ( isMaximum )
					{
						if ( rate < timing.LowestRateAboveMaximum )
						{
							// This is a new record at the maxmium - so we specify that we will be sending a complete
							// rate immediately and update the number of seconds until the next send at the maximum rate.
							timing.LowestRateAboveMaximum        = rate;
							timing.CountdownToSendAtMaximumRate  = 0;
						}
						else if ( rate == timing.LowestRateAboveMaximum )
						{
							// This rate is the same as the record, we count down until we should send again at the maximum rate.
							timing.CountdownToSendAtMaximumRate--;
						}

						if ( timing.CountdownToSendAtMaximumRate == 0 )
						{
							shouldSendUpdate                    = true;
							timing.CountdownToSendAtMaximumRate = timing.LowestRateAboveMaximum / s_maximumUpdateRate;
						}
						else
							shouldSendUpdate = false;
					}
					else
						shouldSendUpdate = true;

					if ( shouldSendUpdate )
					{
						foreach ( ITelemetryOutingCallback callback in GetCallbacks() )
							callback.OnRateComplete(rate, isHighestRate | isMaximum);

						if ( rate == s_1HzRate )
							UpdateTelltales();
					}
				}
			}
		}

		/// <summary>
		/// Only updates when validity, lap number and outing number telltales all exist, the
		/// validity value since the last tick is above zero, and the outing number telltale equals
		/// the decoded outing number. Every telltale is then updated with the lap number value,
		/// which may be null.
		/// </summary>
		private void UpdateTelltales()
		{
			lock (m_telltalesLock)
			{
				// Data is good to log & we have all the telltales
				if ( m_validityTelltale != null && m_lapNumberTelltale != null && m_outingNumberTelltale != null )
				{
					double? validity = m_validityTelltale.ValueSinceLastTick;
					
					if ( validity.HasValue && validity.Value > 0 )
					{
						double? outingNumber = m_outingNumberTelltale.ValueSinceLastTick;

						if ( outingNumber.HasValue )
						{
							OutingNumber outingNumberObj;

							lock (m_outingNumberLock)
								outingNumberObj = m_outingNumber;

							if ( outingNumberObj.HasBeenDecoded && outingNumberObj.Number == outingNumber.Value )
							{
								double? lastPosition = m_lapNumberTelltale.ValueSinceLastTick;

								foreach ( Telltale telltale in m_telltales.Values )
									telltale.Update(lastPosition);
							}
						}
					}
				}
			}
		}

		#endregion

		#region ITelltaleService Members
		#region Callbacks

		public void Subscribe(ITelltaleServiceCallback callback)
		{
			if ( callback == null )
				throw new ArgumentNullException(nameof(callback));

			lock (m_telltaleCallbackLock)
				m_telltaleCallbacks.Add(callback);
		}

		public void Unsubscribe(ITelltaleServiceCallback callback)
		{
			if ( callback == null )
				throw new ArgumentNullException(nameof(callback));

			lock (m_telltaleCallbackLock)
				m_telltaleCallbacks.Remove(callback);
		}

		/// <summary>
		/// Returns a copy so telltale callbacks run without the lock held.
		/// </summary>
		private IEnumerable<ITelltaleServiceCallback> GetTelltaleCallbacks()
		{
			lock (m_telltaleCallbackLock)
				return new List<ITelltaleServiceCallback>(m_telltaleCallbacks);
		}

		#endregion
		#region Telltales

		/// <summary>
		/// Each client must name a telltale defined by the setup and must not already be
		/// subscribed; the comparer uses reference equality. The call throws otherwise, and clients
		/// earlier in the same call stay subscribed.
		/// </summary>
		public void Subscribe(IEnumerable<ITelltaleClient> clients)
		{
			if ( clients == null )
				throw new ArgumentNullException(nameof(clients));

			lock (m_telltalesLock)
			{
				foreach ( ITelltaleClient client in clients )
				{
					Telltale telltale;

					if ( m_telltales.TryGetValue(client.TelltaleChannelName, out telltale) )
					{
						if ( m_clients.Add(client) )
						{
							telltale.AddClient(client);
						}
						else
							throw new InvalidOperationException("Telltale client already subscribed.");
					}
					else
						throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Telltale '{0}' is not made available by telemetry.", client.TelltaleChannelName), nameof(clients));
				}
			}
		}

		/// <summary>
		/// Clients that were not subscribed are ignored, and a client whose telltale no longer
		/// exists is simply forgotten.
		/// </summary>
		public void Unsubscribe(IEnumerable<ITelltaleClient> clients)
		{
			if ( clients == null )
				throw new ArgumentNullException(nameof(clients));

			lock (m_telltalesLock)
			{
				foreach ( ITelltaleClient client in clients )
				{
					Telltale telltale;

					if ( m_clients.Remove(client) )
					{
						if ( m_telltales.TryGetValue(client.TelltaleChannelName, out telltale) )
						{
							telltale.RemoveClient(client);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a read-only snapshot copied under the lock, so later setup changes do not alter
		/// it.
		/// </summary>
		public IDictionary<string, TelltaleInformation> Telltales
		{
			get
			{
				Dictionary<string, TelltaleInformation> newTelltales = new Dictionary<string, TelltaleInformation>();

				lock (m_telltalesLock)
				{
					foreach (KeyValuePair<string, Telltale> pair in m_telltales)
						newTelltales.Add(pair.Key, pair.Value.Information);
				}

				return new ReadOnlyDictionary<string, TelltaleInformation>(newTelltales);
			}
		}

		public event EventHandler TelltalesChanged;

		private void OnTelltalesChanged()
			=> TelltalesChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// CompareExchange with null for both values reads the field atomically and never changes
		/// it.
		/// </summary>
		public string LapNumberTelltale => Interlocked.CompareExchange(ref m_lapNumberTelltaleName,    null, null);

		public string OutingNumberTelltale => Interlocked.CompareExchange(ref   m_outingNumberTelltaleName,   null, null);

		public string ValidityTelltale => Interlocked.CompareExchange(ref       m_validityTelltaleName,       null, null);

		#endregion
		#endregion

		public LoggingMode LoggingMode
		{
			get
			{
				LoggingMode value;

				lock (m_settingsLock)
				{
					value = m_loggingMode;
				}

				return value;
			}
		}

		/// <summary>
		/// Moving to another service unsubscribes the requested watches from the old one and
		/// subscribes them on the new one.
		/// </summary>
		public IWatchService DeviceWatchService
		{
			get { return m_deviceWatchService; }

			set
			{
				if ( value != m_deviceWatchService )
				{
					if ( m_deviceWatchService != null )
						m_deviceWatchService.Unsubscribe(m_requestedWatchChannels.Distinct());

					m_deviceWatchService = value;

					if ( m_deviceWatchService != null )
						m_deviceWatchService.Subscribe(m_requestedWatchChannels.Distinct());
				}
			}
		}


		#region Telemetry Timing (Class)

		/// <summary>
		/// Per-source state for OnSignalCompletedRate. LowestRateAboveMaximum starts at
		/// int.MaxValue, so the first rate of 10 or more becomes the record.
		/// </summary>
		private class TelemetryTiming
		{
			public int LastSecond       = 0;
			public int LastRate         = 0;
			public int CountdownToSendAtMaximumRate = 0;
			public int LowestRateAboveMaximum =  int.MaxValue;
		}

		#endregion
		#region TelltaleClientComparer (Class)

		/// <summary>
		/// Both operands are interface-typed, so == compares references and two distinct client
		/// objects never count as the same subscription.
		/// </summary>
		private sealed class TelltaleClientComparer : EqualityComparer<ITelltaleClient>
		{
			public override bool Equals(ITelltaleClient x, ITelltaleClient y) => x == y;

			public override int GetHashCode(ITelltaleClient obj)
			{
				if ( obj == null )
					throw new ArgumentNullException(nameof(obj));

				return obj.GetHashCode();
			}
		}

		#endregion
		#region LockScope (Class)

		/// <summary>
		/// Enters the monitor on construction and throws if it was not taken. Dispose releases it
		/// once, and further Dispose calls do nothing.
		/// </summary>
		private sealed class LockScope : IDisposable
		{
			private readonly object m_lock;
			private          bool   m_haveLock;

			public LockScope(object obj)
			{
				if ( obj == null )
					throw new ArgumentNullException(nameof(obj));

				m_lock = obj;
				Monitor.Enter(m_lock, ref m_haveLock);

				if ( !m_haveLock )
					throw new NotSupportedException("Unable to obtain lock.");
			}

			/// <summary>
			/// Releases all managed and unmanaged resources.
			/// </summary>
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				if ( disposing && m_haveLock )
				{
					Monitor.Exit(m_lock);
					m_haveLock = false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Links a decode engine to its parameters and its table sources; the list index is the
		/// table index, and it is empty for a dummy engine.
		/// </summary>
		private class OutingRadio
		{
			public RadioDecodeEngine Radio;
			public TelemetryOutingRadioParameters Parameters;
			public readonly List<TelemetryOutingTableSource> Sources = new List<TelemetryOutingTableSource>();
		}
	}
}
