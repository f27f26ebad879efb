#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Telemetry;

#endregion // Using Directives

namespace DordaVio.Toolset.Shell.GlobalSettings.Telemetry
{
	/// <summary>
	/// ViewModel that represents the <see cref="Source" /> class and its child classes.
	/// </summary>
	public sealed class SourceViewModel : INotifyPropertyChanged, IDataErrorInfo
	{		
		#region Class Fields

		private SourceType m_sourceType;
		private string m_serialPort;
		/// <summary>
		/// Starts at the P192S fixed rate. The P192S load path copies no baud rate from the stored
		/// source, so the rate comes from here or from the SourceType setter.
		/// </summary>
		private int m_baudRate = P192SSerialRadio.StandardBaudRate;
		private SerialPortDataBitCount m_dataBitCount = SerialPortDataBitCount.Eight;
		private StopBits m_stopPeriodDuration;
		private Parity m_parity;
		private string m_networkLocation = String.Empty;
		private int m_networkPort = 1;
		private string m_name;
		private string m_phoneNumber;
		private bool m_redialIsEnabled;
		private TimeSpan m_redialTimeout;

		private bool m_hasUnsavedChanges;
		private bool m_canApply;
		/// <summary>
		/// Both uniqueness flags start true, so a new view model reports no duplicate until its
		/// owner sets otherwise.
		/// </summary>
		private bool m_connectionIsUnique = true;
		private bool m_nameIsUnique = true;
		/// <summary>
		/// Starts stale so that the first Validate call fills in every result.
		/// </summary>
		private bool m_validationResultsDirty = true;

		/// <summary>The current validation results, keyed by property name.</summary>
		private readonly IDictionary<string, ValidationResult> m_validationResults = new Dictionary<string, ValidationResult>();

		/// <summary>Represents a pattern for valid phone numbers. Initialised as a constant field simply for performance reasons.</summary>
		private static readonly Regex s_phoneNumberPattern = new Regex(@"^\+??\s*(?>(\d+\s*)+)$");

		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_hasUnsavedChangesChangedArgs = new PropertyChangedEventArgs("HasUnsavedChanges");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_canApplyChangedArgs = new PropertyChangedEventArgs("CanApply");

		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_sourceTypeChangedArgs = new PropertyChangedEventArgs("SourceType");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_serialSettingsVisibilityChangedArgs = new PropertyChangedEventArgs("SerialSettingsVisibility");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_fixedBaudRateVisibilityChangedArgs = new PropertyChangedEventArgs("FixedBaudRateVisibility");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_editableBaudRateVisibilityChangedArgs = new PropertyChangedEventArgs("EditableBaudRateVisibility");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_editableSerialSettingsVisibilityChangedArgs = new PropertyChangedEventArgs("EditableSerialSettingsVisibility");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_ethernetSettingsVisibilityChangedArgs = new PropertyChangedEventArgs("EthernetSettingsVisibility");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_ethernetPortLabelChangedArgs = new PropertyChangedEventArgs("EthernetPortLabel");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/>.</summary>
		private static readonly PropertyChangedEventArgs s_gsmSettingsVisibilityChangedArgs = new PropertyChangedEventArgs("GsmSettingsVisibility");

		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_serialPortPropertyName = "SerialPort";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_baudRatePropertyName = "BaudRate";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_serialPortChangedArgs = new PropertyChangedEventArgs(s_serialPortPropertyName);
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_baudRateChangedArgs = new PropertyChangedEventArgs(s_baudRatePropertyName);
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_dataBitCountChangedArgs = new PropertyChangedEventArgs("DataBitCount");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_stopPeriodDurationChangedArgs = new PropertyChangedEventArgs("StopPeriodDuration");
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_parityChangedArgs = new PropertyChangedEventArgs("Parity");

		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_networkLocationPropertyName = "NetworkLocation";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_networkPortPropertyName = "NetworkPort";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_networkLocationChangedArgs = new PropertyChangedEventArgs(s_networkLocationPropertyName);
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_networkPortChangedArgs = new PropertyChangedEventArgs(s_networkPortPropertyName);

		/// <summary>Obtained by setting a break point in the code that is looking for an invalid host name and noting the DNS lookup timeout. The lookup functions stop after a few seconds automatically, so if more than 2 seconds have passed (and this hasn't happened), then one should inform the user not to worry and to keep on going.</summary>
		private const int s_dnsLookupTimeoutMs = 2000;

		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_availableSerialPortsChangedArgs = new PropertyChangedEventArgs("AvailableSerialPorts"); 
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_namePropertyName = "Name";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_nameChangedArgs = new PropertyChangedEventArgs(s_namePropertyName);
		
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_phoneNumberPropertyName = "PhoneNumber";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_redialIsEnabledPropertyName = "RedialIsEnabled";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private const string s_redialTimeoutPropertyName = "RedialTimeout";
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_phoneNumberChangedArgs = new PropertyChangedEventArgs(s_phoneNumberPropertyName);
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_redialIsEnabledChangedArgs = new PropertyChangedEventArgs(s_redialIsEnabledPropertyName);
		/// <summary>Used in <see cref="SourceViewModel.PropertyChanged"/> and the <see cref="Validate"/> method.</summary>
		private static readonly PropertyChangedEventArgs s_redialTimeoutChangedArgs = new PropertyChangedEventArgs(s_redialTimeoutPropertyName);

		#endregion // Class Fields

		#region Class Constructors

		/// <summary>
		/// Chains to the parameterless constructor first, so the serial port subscription exists
		/// before any property is loaded.
		/// </summary>
		internal SourceViewModel(Source source)
			: this()
		{
			OriginalSource = source;

			// With a null source nothing is loaded and Validate is not called. CanApply stays
			// false and no property reports an error until Validate runs.
			if (source != null)
			{				
				// This is null for network sources, and only the serial radio cases dereference
				// it. The casts in the other cases throw InvalidCastException if the runtime type
				// does not match SourceType.
				SerialRadio serialRadio = (source as SerialRadio);

				switch (source.SourceType)
				{
					case SourceType.P192SRadio:
						// SourceType has to be assigned before the other fields in every case,
						// because its setter overwrites baud rate, serial framing, redial settings
						// and network port with type defaults. Assigned afterwards, it would
						// replace the loaded values.
						SourceType = SourceType.P192SRadio; 
						SerialPort = serialRadio.SerialPort;
						// BaudRate is not specified since the P192S has a fixed baud rate.
						break;

					case SourceType.P900Radio:
						SourceType = SourceType.P900Radio;
						SerialPort = serialRadio.SerialPort;
						BaudRate = serialRadio.BaudRate;
						break;

					case SourceType.CustomSerialRadio:
						SourceType = SourceType.CustomSerialRadio;
						SerialPort = serialRadio.SerialPort;
						BaudRate = serialRadio.BaudRate;
						DataBitCount = serialRadio.DataBitCount;
						Parity = serialRadio.Parity;
						StopPeriodDuration = serialRadio.StopPeriodDuration;
						break;

					case SourceType.CustomEthernetRadio:
						CustomEthernetRadio castSource = ((CustomEthernetRadio)source);
						SourceType = SourceType.CustomEthernetRadio;
						NetworkLocation = castSource.Location;
						NetworkPort = castSource.Port;
						break;

					case SourceType.UdpEthernetRadio:
						UdpEthernetRadio udp = ((UdpEthernetRadio)source);
						SourceType = SourceType.UdpEthernetRadio;
						NetworkLocation = udp.Location;
						NetworkPort = udp.Port;
						break;

					case SourceType.ToolsetServer:
						ToolsetServerSource server = ((ToolsetServerSource)source);
						SourceType = SourceType.ToolsetServer;
						NetworkLocation = server.Location;
						// The SourceType setter just put the default clients port here; this
						// replaces it with the stored port.
						NetworkPort = server.Port;
						break;

					case SourceType.GsmSerialRadio:
						GsmSerialRadio gsm = (GsmSerialRadio)source;
						SourceType = SourceType.GsmSerialRadio;
						SerialPort = gsm.SerialPort;
						BaudRate = gsm.BaudRate;
						DataBitCount = gsm.DataBitCount;
						Parity = gsm.Parity;
						StopPeriodDuration = gsm.StopPeriodDuration;
						PhoneNumber = gsm.PhoneNumber;
						RedialIsEnabled = gsm.RedialIsEnabled;
						RedialTimeout = gsm.RedialTimeout;
						break;

					default:
						throw new UnexpectedEnumValueException("SourceType", (int)source.SourceType, typeof(SourceType)); 
				}

				Name = source.Name;
				// Every setter above flagged unsaved changes, but loading a source is not an edit,
				// so the flag is reset. Resetting it leaves the stale validation flag set, so
				// Validate below still recomputes all results.
				HasUnsavedChanges = false;

				Validate();
			}
		}

		/// <summary>
		/// Writes the edited settings into a source of this view model's <see cref="SourceType"/> (the reverse of
		/// the loading constructor).
		/// </summary>
		internal void SaveChanges(Source source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			switch (source.SourceType)
			{
				case SourceType.P192SRadio:
					// The P192S has a fixed baud rate.
					((SerialRadio)source).SerialPort = SerialPort;
					break;

				case SourceType.P900Radio:
					var p900 = (P900SerialRadio)source;
					p900.SerialPort = SerialPort;
					p900.BaudRate = BaudRate;
					break;

				case SourceType.CustomSerialRadio:
				case SourceType.GsmSerialRadio:
					var serial = (CustomSerialRadio)source;
					serial.SerialPort = SerialPort;
					serial.BaudRate = BaudRate;
					serial.DataBitCount = DataBitCount;
					serial.Parity = Parity;
					serial.StopPeriodDuration = StopPeriodDuration;
					if (source is GsmSerialRadio gsm)
					{
						gsm.PhoneNumber = PhoneNumber;
						gsm.RedialIsEnabled = RedialIsEnabled;
						gsm.RedialTimeout = RedialTimeout;
					}
					break;

				case SourceType.CustomEthernetRadio:
					var ethernet = (CustomEthernetRadio)source;
					ethernet.Location = NetworkLocation;
					ethernet.Port = NetworkPort;
					break;

				case SourceType.UdpEthernetRadio:
					var udp = (UdpEthernetRadio)source;
					udp.Location = NetworkLocation;
					udp.Port = NetworkPort;
					break;

				case SourceType.ToolsetServer:
					var server = (ToolsetServerSource)source;
					server.Location = NetworkLocation;
					server.Port = NetworkPort;
					break;

				default:
					throw new UnexpectedEnumValueException("SourceType", (int)source.SourceType, typeof(SourceType));
			}

			source.Name = Name;
			HasUnsavedChanges = false;
		}

		internal SourceViewModel()
		{
			// The static event holds only a weak reference to this instance, so a discarded view
			// model can be collected. While this instance is alive, each port change marks results
			// stale and notifies this instance's listeners; the first change after it is gone
			// removes the handler.
			WeakReference weakThis = new WeakReference(this);
			EventHandler handler = null;
			handler = (sender, e) =>
			{
				SourceViewModel target = weakThis.Target as SourceViewModel;
				if (target != null)
				{
					target.SerialRadio_AvailableSerialPortsChanged(sender, e);
				}
				else
				{
					SerialRadio.AvailableSerialPortsChanged -= handler;
				}
			};
			SerialRadio.AvailableSerialPortsChanged += handler;
		}

		#endregion // Class Constructors

		#region Class Properties

		#region General

		/// <summary>
		/// The original <see cref="Source" /> object this view model was based on.
		/// </summary>
		public Source OriginalSource
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets/sets the type of source that will be saved/edited.
		/// </summary>
		public SourceType SourceType
		{
			get
			{
				return m_sourceType;
			}

			set
			{
				// Assigning the current type again does nothing and keeps all settings.
				if (m_sourceType != value)
				{
					m_sourceType = value;

					// Changing type replaces the settings with that type's defaults, discarding
					// earlier edits to them. The two Ethernet radio types keep the current
					// location and port.
					switch (value)
					{
						case SourceType.ToolsetServer:
							NetworkPort = TelemetryOptions.DefaultToolsetClientsPort;
							break;

						case SourceType.CustomSerialRadio:
							BaudRate = CustomSerialRadio.DefaultBaudRate;
							DataBitCount = CustomSerialRadio.DefaultDataBitCount;
							Parity = CustomSerialRadio.DefaultParity;
							StopPeriodDuration = CustomSerialRadio.DefaultStopPeriodDuration;
							break;

						case SourceType.P192SRadio:
							BaudRate = P192SSerialRadio.StandardBaudRate;
							break;

						case SourceType.P900Radio:
							BaudRate = P900SerialRadio.StandardBaudRate;
							break;

						case SourceType.GsmSerialRadio:
							BaudRate = CustomSerialRadio.DefaultBaudRate;
							DataBitCount = CustomSerialRadio.DefaultDataBitCount;
							Parity = CustomSerialRadio.DefaultParity;
							StopPeriodDuration = CustomSerialRadio.DefaultStopPeriodDuration;
							RedialIsEnabled = GsmSerialRadio.DefaultRedialIsEnabled;
							RedialTimeout = GsmSerialRadio.DefaultRedialTimeout;
							break;

						case SourceType.CustomEthernetRadio:
						case SourceType.UdpEthernetRadio:
							break;

						default:
							throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType)); 
					}

					HasUnsavedChanges = true;
					OnPropertyChanged(s_sourceTypeChangedArgs);
					OnPropertyChanged(s_serialSettingsVisibilityChangedArgs);
					OnPropertyChanged(s_fixedBaudRateVisibilityChangedArgs);
					OnPropertyChanged(s_editableBaudRateVisibilityChangedArgs);
					OnPropertyChanged(s_editableSerialSettingsVisibilityChangedArgs);
					OnPropertyChanged(s_ethernetSettingsVisibilityChangedArgs);
					OnPropertyChanged(s_ethernetPortLabelChangedArgs);
					OnPropertyChanged(s_gsmSettingsVisibilityChangedArgs);

					// Location and name validation depend on SourceType: the self-connection check
					// applies only to the Toolset server source, and the length limit applies only
					// to radios. Raising these makes the view re-read both error texts.
					OnPropertyChanged(s_networkLocationChangedArgs);
					OnPropertyChanged(s_nameChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets the visibility of the default serial port settings GUI.
		/// </summary>
		public Visibility SerialSettingsVisibility
		{
			get
			{
				Visibility result;

				// Every SourceType value needs a case in this switch and in the other switches on
				// SourceType. An unlisted value throws as soon as the view binds or validation
				// runs.
				switch (SourceType)
				{
					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.GsmSerialRadio:
					case SourceType.CustomSerialRadio:
						result = Visibility.Visible;
						break;

					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						result = Visibility.Collapsed;
						break;

					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType)); 
				}

				return result;
			}
		}

		/// <summary>
		/// Gets the fixed baud rate visibility.
		/// </summary>
		/// <see cref="FixedBaudRate"/>
		public Visibility FixedBaudRateVisibility
		{
			get
			{
				Visibility visibility;
				switch (this.SourceType)
				{
					case SourceType.P192SRadio:
						visibility = Visibility.Visible;
						break;
					case SourceType.GsmSerialRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						visibility = Visibility.Collapsed;
						break;
					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType)); 
				}
				return visibility;
			}
		}

		/// <summary>
		/// Gets the editable baud rate visibility.
		/// </summary>
		/// <see cref="BaudRate"/>
		public Visibility EditableBaudRateVisibility
		{
			get
			{
				Visibility visibility;
				switch (this.SourceType)
				{
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.GsmSerialRadio:
						visibility = Visibility.Visible;
						break;
					case SourceType.P192SRadio:
					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						visibility = Visibility.Collapsed;
						break;
					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
				return visibility;
			}
		}

		/// <summary>
		/// Gets the editable serial port settings visibility.
		/// </summary>
		public Visibility EditableSerialSettingsVisibility
		{
			get
			{
				Visibility visibility;
				switch (SourceType)
				{
					case SourceType.CustomSerialRadio:
					case SourceType.GsmSerialRadio:
						visibility = Visibility.Visible;
						break;

					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						visibility = Visibility.Collapsed;
						break;

					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
				return visibility;
			}
		}

		/// <summary>
		/// Gets the network settings visibility.
		/// </summary>
		public Visibility EthernetSettingsVisibility
		{
			get
			{
				Visibility result;
				
				switch (SourceType)
				{
					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						result = Visibility.Visible;
						break;

					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.GsmSerialRadio:
						result = Visibility.Collapsed;
						break;

					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}

				return result;
			}
		}

		/// <summary>
		/// Gets the Ethernet port label.
		/// </summary>
		/// <see cref="RemotePortEthernetSettingsVisibility"/>
		public String EthernetPortLabel
		{
			get
			{
				String label;
				switch (this.SourceType)
				{
					// The port of a UDP source is labelled local and that of the other network
					// sources remote. Serial types get no label because their network fields are
					// collapsed.
					case SourceType.UdpEthernetRadio:
						label = TelemetryResources.Label_LocalPort;
						break;
					case SourceType.CustomEthernetRadio:
					case SourceType.ToolsetServer:
						label = TelemetryResources.Label_RemotePort;
						break;
					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.GsmSerialRadio:
						label = String.Empty;
						break;
					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
				return label;
			}
		}

		/// <summary>
		/// Gets the network remote port settings visibility.
		/// </summary>
		public Visibility RemotePortEthernetSettingsVisibility
		{
			get
			{
				Visibility visibility;
				switch (this.SourceType)
				{
					case SourceType.CustomEthernetRadio:
					case SourceType.ToolsetServer:
						visibility = Visibility.Visible;
						break;
					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.GsmSerialRadio:
						visibility = Visibility.Collapsed;
						break;
					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
				return visibility;
			}
		}

		/// <summary>
		/// Gets the GSM settings visibility.
		/// </summary>
		public Visibility GsmSettingsVisibility
		{
			get
			{
				Visibility visibility;
				switch (this.SourceType)
				{
					case SourceType.GsmSerialRadio:
						visibility = Visibility.Visible;
						break;
					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.CustomEthernetRadio:
					case SourceType.ToolsetServer:
						visibility = Visibility.Collapsed;
						break;
					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
				return visibility;
			}
		}

		#endregion // General	

		#region Serial Settings

		/// <summary>
		/// Gets/sets the serial port to use.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.SerialRadio"/>.</para>
		/// </remarks>
		public string SerialPort
		{
			get
			{
				return m_serialPort;
			}

			set
			{
				if (m_serialPort != value)
				{
					m_serialPort = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_serialPortChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets a list of serial ports currently available on the system.
		/// </summary>
		/// <value>A list of serial ports.</value>
		public IEnumerable<string> AvailableSerialPorts
		{
			get
			{
				// This is an iterator, so the system list is read again each time the property is
				// enumerated.
				IEnumerable<String> serialPorts = SerialRadio.AvailableSerialPorts;

				foreach (String serialPort in serialPorts)
				{
					yield return serialPort;
				}

				// Sometimes the previously selected serial port is no longer available.
				// Yield it anyway, to avoid strange, unexplained selection changes in the UI.
				if (!String.IsNullOrEmpty(SerialPort) && !serialPorts.Contains(SerialPort))
				{
					yield return SerialPort;
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="AvailableSerialPorts"/> property changes.
		/// </summary>
		public event EventHandler AvailableSerialPortsChanged;

		/// <summary>
		/// Raises the <see cref="AvailableSerialPortsChanged"/> event.
		/// Also revalidates this <see cref="SourceViewModel"/>, because
		/// the available serial ports have changed.
		/// </summary>
		private void OnAvailableSerialPortsChanged(EventArgs e)
		{
			// Only marks results stale. The unavailable port warning appears or disappears after
			// the next Validate call. Network sources are unaffected by port changes.
			switch (SourceType)
			{
				case SourceType.P192SRadio:
				case SourceType.P900Radio:
				case SourceType.CustomSerialRadio:
				case SourceType.GsmSerialRadio:
					// If the currently selected serial port is not available, then the Validate() method will show a warning icon.
					m_validationResultsDirty = true;
					break;

				case SourceType.CustomEthernetRadio:
				case SourceType.UdpEthernetRadio:
				case SourceType.ToolsetServer:
					// Nothing to concern ourselves with. Nothing changed.
					break;

				default:
					throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
			}

			if (AvailableSerialPortsChanged != null)
			{
				AvailableSerialPortsChanged(this, e);
			}

			OnPropertyChanged(s_availableSerialPortsChangedArgs);
		}
		
		/// <summary>
		/// Will get called each time the available serial ports of <see cref="SerialRadio"/> change.
		/// </summary>
		/// <seealso cref="SerialRadio.AvailableSerialPortsChanged"/>
		private void SerialRadio_AvailableSerialPortsChanged(object sender, EventArgs e)
		{
			OnAvailableSerialPortsChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Gets/sets the baud rate of the serial port.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.SerialRadio"/>.</para>
		/// </remarks>
		public int BaudRate
		{
			get
			{
				return m_baudRate;
			}

			set
			{
				if (m_baudRate != value)
				{
					m_baudRate = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_baudRateChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets a list of valid baud rates.
		/// </summary>
		/// <value>A list of valid baud rates.</value>
		public IEnumerable<int> AvailableBaudRates
		{
			get 
			{
				return CustomSerialRadio.PossibleBaudRates;
			}
		}

		/// <summary>
		/// Gets/sets the data bit count of the serial port.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.SerialRadio"/>.</para>
		/// </remarks>
		public SerialPortDataBitCount DataBitCount
		{
			get
			{
				return m_dataBitCount;
			}

			set
			{
				if (m_dataBitCount != value)
				{
					m_dataBitCount = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_dataBitCountChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets/sets the stop period duration of the serial port.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.SerialRadio"/>.</para>
		/// </remarks>
		/// <see cref="ValidStopPeriodDurations"/>
		public StopBits StopPeriodDuration
		{
			get
			{
				return m_stopPeriodDuration;
			}

			set
			{
				if (m_stopPeriodDuration != value)
				{
					m_stopPeriodDuration = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_stopPeriodDurationChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets a list of valid stop period durations.
		/// </summary>
		/// <value>A list of valid stop period dirations.</value>
		/// <see cref="StopPeriodDuration"/>
		public IEnumerable<StopBits> ValidStopPeriodDurations
		{
			get
			{
				// StopBits.None is left out; System.IO.Ports does not accept it as a serial port's
				// stop bits.
				yield return StopBits.One;
				yield return StopBits.OnePointFive;
				yield return StopBits.Two;
			}
		}

		/// <summary>
		/// Gets/sets the parity of the serial port.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.SerialRadio"/>.</para>
		/// </remarks>
		public Parity Parity
		{
			get
			{
				return m_parity;
			}

			set
			{
				if (m_parity != value)
				{
					m_parity = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_parityChangedArgs);
				}
			}
		}

		#endregion // Serial Settings

		#region Network Settings

		/// <summary>
		/// Gets/sets the network location.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.CustomEthernetRadio"/>, <see cref="UdpEthernetRadio"/> or <see cref="Toolset.Telemetry.ToolsetServerSource"/>.</para>
		/// </remarks>
		public string NetworkLocation
		{
			get
			{
				return m_networkLocation;
			}

			set
			{
				if (m_networkLocation != value)
				{
					m_networkLocation = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_networkLocationChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets/sets the network port.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.CustomEthernetRadio"/>, <see cref="UdpEthernetRadio"/> or <see cref="Toolset.Telemetry.ToolsetServerSource"/>.</para>
		/// </remarks>
		public int NetworkPort
		{
			get
			{
				return m_networkPort;
			}

			set
			{
				if (m_networkPort != value)
				{
					m_networkPort = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_networkPortChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets/sets whether our <see cref="ConnectionIsUnique"/>.
		/// </summary>
		internal bool ConnectionIsUnique
		{
			get
			{
				return m_connectionIsUnique;
			}
			
			set
			{
				// The owner of the source list decides uniqueness. This setter marks results stale
				// and re-raises the three connection properties so the view asks the indexer
				// again, but Validate still has to run before the text changes.
				if (m_connectionIsUnique != value)
				{
					// We need to validate the source again, because something caused a change.
					m_validationResultsDirty = true;

					m_connectionIsUnique = value;

					// We need to update the validation result icon.
					OnPropertyChanged(s_serialPortChangedArgs);
					OnPropertyChanged(s_networkLocationChangedArgs);
					OnPropertyChanged(s_networkPortChangedArgs);
				}
			}
		}

		#endregion // Network Settings

		#region Meta Data

		/// <summary>
		/// Gets/sets the name of the source.
		/// </summary>
		public string Name
		{
			get
			{
				return m_name;
			}

			set
			{
				if (Name != value)
				{
					m_name = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_nameChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the source is a radio.
		/// </summary>
		/// <value>True if the source is a radio.</value>
		public bool IsRadio
		{
			get
			{
				return SourceType.IsRadio();
			}
		}

		/// <summary>
		/// Gets a value indicating whether the source's <see cref="Name"/> property is unique.
		/// </summary>
		/// <value>True if the <see cref="Name"/> property is unique.</value>
		internal bool NameIsUnique
		{
			get
			{
				return m_nameIsUnique;
			}

			set
			{
				// Like ConnectionIsUnique, this only marks results stale and re-raises Name;
				// Validate has to run before the error text changes.
				if (m_nameIsUnique != value)
				{
					// We need to validate the source again, because something caused a change.
					m_validationResultsDirty = true;

					m_nameIsUnique = value;

					// We need to update the validation result icon.
					OnPropertyChanged(s_nameChangedArgs);
				}
			}
		}

		#endregion // Meta Data

		#region Gsm Serial Radio Settings

		/// <summary>
		/// Gets/sets the phonenumber for the gsm serial radio
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.GsmSerialRadio"/>.</para>
		/// </remarks>
		public string PhoneNumber
		{
			get
			{
				return m_phoneNumber;
			}
			set
			{
				// While the stored number is null or empty, every assignment counts as a change,
				// so assigning null or an empty string again still marks unsaved changes.
				// Otherwise the comparison is ordinal, so "123" and "123 " differ.
				if	(String.IsNullOrEmpty(m_phoneNumber) ||
					!String.Equals(m_phoneNumber, value, StringComparison.Ordinal))
				{
					m_phoneNumber = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_phoneNumberChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets/sets if the radio will redial the modem if a call failed.
		/// </summary>
		/// <remarks>
		/// <para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.GsmSerialRadio"/>.</para>
		/// </remarks>
		public bool RedialIsEnabled
		{
			get
			{
				return m_redialIsEnabled;
			}
			set
			{
				if (m_redialIsEnabled != value)
				{
					m_redialIsEnabled = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_redialIsEnabledChangedArgs);
				}
			}
		}

		/// <summary>
		/// Gets/sets a value indicating the amount of time in between call attempts.
		/// </summary>
		/// <remarks><para>Only used if <see cref="SourceType"/> is <see cref="Toolset.Telemetry.GsmSerialRadio"/>.</para></remarks>
		public TimeSpan RedialTimeout
		{
			get
			{
				return m_redialTimeout;
			}
			set
			{
				if (m_redialTimeout != value)
				{
					m_redialTimeout = value;
					HasUnsavedChanges = true;
					OnPropertyChanged(s_redialTimeoutChangedArgs);
				}
			}
		}

		#endregion // Gsm Serial Radio Settings

		#region Viewmodel stuff

		/// <summary>
		/// Gets/sets a value indicating whether this <see cref="SourceViewModel"/> has unsaved changes that need to be saved to the <see cref="OriginalSource" />.
		/// </summary>
		public bool HasUnsavedChanges
		{
			get
			{
				return m_hasUnsavedChanges;
			}
			internal set
			{
				// Setting true always marks results stale, even when the flag was already set.
				// Setting false leaves staleness as it was.
				if (value)
				{
					m_validationResultsDirty = true;
				}

				if (m_hasUnsavedChanges != value)
				{
					m_hasUnsavedChanges = value;
					OnHasUnsavedChangesChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="HasUnsavedChanges"/> property changes.
		/// </summary>
		public event EventHandler HasUnsavedChangesChanged;

		/// <summary>
		/// Raises the <see cref="HasUnsavedChangesChanged"/> event.
		/// </summary>
		private void OnHasUnsavedChangesChanged(EventArgs args)
		{
			if (HasUnsavedChangesChanged != null)
			{
				HasUnsavedChangesChanged(this, args);
			}

			OnPropertyChanged(s_hasUnsavedChangesChangedArgs);
		}

		/// <summary>
		/// Gets a value indicating whether the unsaved changes in this <see cref="SourceViewModel" /> can be applied.
		/// </summary>
		public bool CanApply
		{
			get
			{
				return m_canApply;
			}

			private set
			{
				if (m_canApply != value)
				{
					m_canApply = value;
					OnCanApplyChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="CanApply"/> property changes.
		/// </summary>
		public event EventHandler CanApplyChanged;

		/// <summary>
		/// Raises the <see cref="CanApplyChanged"/> event.
		/// </summary>
		private void OnCanApplyChanged(EventArgs args)
		{
			if (CanApplyChanged != null)
			{
				CanApplyChanged(this, args);
			}

			OnPropertyChanged(s_canApplyChangedArgs);
		}

		#endregion // Viewmodel stuff

		#endregion // Class Properties

		#region Class Methods

		/// <summary>
		///		Validates this <see cref="SourceViewModel"/>. The <see cref="CanApply"/> property will be updated
		///		to reflect whether this <see cref="SourceViewModel"/> is valid, or not.
		/// </summary>
		/// <remarks>
		///		Most importantly it makes sure that the source name is not empty and that no other source has the same name.
		///		It also checks all the properties of specific subclasses such as the phone number to make sure they are valid, too.
		/// </remarks>
		internal void Validate()
		{
			// Results are recomputed only when stale, but CanApply is derived again from the
			// stored results on every call.
			if (m_validationResultsDirty)
			{
				// Every key is reset before the type-specific checks. This clears errors from an
				// earlier type, e.g. a phone number error after switching from GSM to a network
				// source, which would otherwise keep CanApply false. Data bits, parity, stop bits
				// and the redial switch have no entries and never report errors.
				m_validationResultsDirty = false;
				// Clear our current validation results. Our default result is that everything is valid.
				m_validationResults[s_networkLocationPropertyName] = ValidationResult.ValidResult;
				m_validationResults[s_networkPortPropertyName] = ValidationResult.ValidResult;

				m_validationResults[s_serialPortPropertyName] = ValidationResult.ValidResult;
				m_validationResults[s_baudRatePropertyName] = ValidationResult.ValidResult;

				m_validationResults[s_namePropertyName] = ValidationResult.ValidResult;

				m_validationResults[s_phoneNumberPropertyName] = ValidationResult.ValidResult;
				m_validationResults[s_redialTimeoutPropertyName] = ValidationResult.ValidResult;

				// The name is checked for every type; the switch then checks only the settings
				// that belong to the current type.
				ValidateRadioName();

				switch (SourceType)
				{
					case SourceType.CustomEthernetRadio:
					case SourceType.UdpEthernetRadio:
					case SourceType.ToolsetServer:
						ValidateNetworkSettings();
						break;

					case SourceType.P192SRadio:
					case SourceType.P900Radio:
					case SourceType.CustomSerialRadio:
						ValidateSerialSettings();
						break;

					case SourceType.GsmSerialRadio:
						ValidateSerialSettings();
						ValidateGsmSettings();
						break;

					default:
						throw new UnexpectedEnumValueException("SourceType", (int)SourceType, typeof(SourceType));
				}
			}

			// Can we apply these changes?
			CanApply = m_validationResults.Values.All(x => x.IsValid);
		}

		/// <summary>
		///		Validates the properties related to the various network
		///		types.
		/// </summary>
		private void ValidateNetworkSettings()
		{

			// A missing location takes precedence over the duplicate error. The port check below
			// repeats the uniqueness test so that both fields show the duplicate.
			if (String.IsNullOrEmpty(NetworkLocation))
			{
				m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_NoNetworkLocationSet);
			}
			else if (!ConnectionIsUnique)
			{
				// Note: We do not need to perform the same query for the port values,
				// as we need to produce an error for both the network location and network port properties.
				m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_MultipleSourcesUsingSameInput);
			}

			// Accepts 0 to 65535 inclusive, so -1 and 65536 are rejected. An out-of-range port
			// hides the duplicate error on the port.
			if ((NetworkPort < 0) || (NetworkPort > UInt16.MaxValue))
			{
				m_validationResults[s_networkPortPropertyName] = new ValidationResult(false, TelemetryResources.Error_InvalidNetworkPort);
			}
			else if (!ConnectionIsUnique)
			{
				// Note: We do not need to perform the same query for the network location values,
				// as we need to produce an error for both the network location and network port properties.
				m_validationResults[s_networkPortPropertyName] = new ValidationResult(false, TelemetryResources.Error_MultipleSourcesUsingSameInput);
			}

			// For the Toolset Server source, we additionally check to make sure that we are connecting to another computer
			// (e.g. that the source destination is the "other" computer, not this computer)
			if ((SourceType == SourceType.ToolsetServer) && (!String.IsNullOrEmpty(NetworkLocation)))
			{
				// This check runs only for Toolset server sources that have a location. An error
				// set here replaces a duplicate error on the location.
				string myHostname = Dns.GetHostName();

				// An exact, case-insensitive match of the local host name is caught here, e.g.
				// "ws01" against "WS01". Aliases and IP addresses are handled by the DNS lookup
				// below.
				if (String.Equals(NetworkLocation, myHostname, StringComparison.OrdinalIgnoreCase))
				{
					// Somebody tried entering our hostname as a network location. That's wrong.
					m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_ConnectionToSelfNotAllowed);
				}
				else
				{
					// The network name or IP address entered doesn't match our host name.
					// However, someone might have entered an alias (and just a different CNAME record points to us),
					// so we need to do a full DNS lookup. 
					IPHostEntry myHostInfo = Dns.GetHostEntry(myHostname);

					// EndInvoke rethrows whatever the lookup threw, so lookup failures reach the
					// catch clauses below. ArgumentOutOfRangeException derives from
					// ArgumentException, so its clause has to stay in front. Delegate BeginInvoke
					// is available on .NET Framework only.
					try
					{
						// Start a Dns.GetHostEntry query, but wait no more than s_dnsLookupTimeoutMs (currently 2 seconds) for a result.
						// No access to the network is equal to a DNS lookup failure (==> no error).
						GetHostEntryHandler getHostEntryHandler = new GetHostEntryHandler(Dns.GetHostEntry);
						// The lookup runs on a thread pool thread. If the wait times out,
						// EndInvoke is not called, the lookup keeps running in the background and
						// the location passes this check.
						IAsyncResult asyncResults = getHostEntryHandler.BeginInvoke(NetworkLocation, null, null);

						/*
						 * Wait until either we have a result or the timeout has expired.
						 * Note that WaitHandle.WaitOne() returns false if the specified timeout occurs before the handle is signaled.
						 * If we didn't wait for the result, there would be thread safety issues, we would have to responde normally and display
						 * a wait cursor, we would have to cover any re-entrancy issues ...
						 */
						if (asyncResults.AsyncWaitHandle.WaitOne(s_dnsLookupTimeoutMs, false))
						{
							// A result has been returned.
							string hostnameLookupResult = getHostEntryHandler.EndInvoke(asyncResults).HostName;
							// Compare the FQDN of the IP address entered with our FQDN.
							if (String.Equals(hostnameLookupResult, myHostInfo.HostName, StringComparison.OrdinalIgnoreCase))
							{
								// Somebody tried entering an alias, or our IP address, as a network location. That's wrong.
								m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_ConnectionToSelfNotAllowed);
							}
						}
					}
					// If we ran into a socket exception, then we can allow the user to continue (we can't validate the address now -> delay that).
					catch (SocketException)
					{
					}
					// We still have to check for invalid names.
					catch (ArgumentOutOfRangeException)
					{
						// RFC 1035: No more than 255 octets in length.
						m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_HostNameTooLong);
					}
					// For example if a numeric only IP is given, this isn't viable.
					catch (ArgumentException)
					{
						m_validationResults[s_networkLocationPropertyName] = new ValidationResult(false, TelemetryResources.Error_InvalidNameOrIPAddress);
					}
				}
			}
		}

		/// <summary>
		///		Validates the properties related to the various serial port
		///		types.
		/// </summary>
		/// <see cref="SerialPort"/>
		/// <see cref="BaudRate"/>
		private void ValidateSerialSettings()
		{
			// A duplicate connection hides the empty and unavailable port messages. An unavailable
			// port gives a valid result with a message, so it shows as a warning and does not
			// block CanApply.
			if (!ConnectionIsUnique)
			{
				// Note: We do not need to perform the same query for the baud rate values,
				// as we need to produce an error for both the serial port and baud rate properties.
				m_validationResults[s_serialPortPropertyName] = new ValidationResult(false, TelemetryResources.Error_MultipleSourcesUsingSameInput);
			}
			else if (String.IsNullOrEmpty(SerialPort))
			{
				m_validationResults[s_serialPortPropertyName] = new ValidationResult(false, TelemetryResources.Error_NoSerialPortSet);
			}
			else if (!SerialRadio.AvailableSerialPorts.Contains(SerialPort))
			{
				// Not an error here (but we need a warning) because the current user may be configuring a checklist to be run on another PC.
				m_validationResults[s_serialPortPropertyName] = new ValidationResult(true, TelemetryResources.Warning_SerialPortUnavailable);
			}

			// Every serial type must use one of CustomSerialRadio.PossibleBaudRates, including the
			// fixed rate types whose rate comes from the SourceType setter.
			if (!AvailableBaudRates.Contains(BaudRate))
			{
				m_validationResults[s_baudRatePropertyName] = new ValidationResult(false, TelemetryResources.Error_InvalidBaudRate);
			}
		}

		/// <summary>
		///		Makes sure that the name is not empty, that the name of radios (but not other sources) is below the
		///		maximum length, and that the name is unique.
		/// </summary>
		private void ValidateRadioName()
		{
			if (String.IsNullOrEmpty(Name))
			{
				m_validationResults[s_namePropertyName] = new ValidationResult(false, TelemetryResources.Error_EmptySourceName);
			}
			else
			{
				// The limit counts a terminating null, so with a limit of 16 the longest accepted
				// name is 15 characters, and the message shows that figure. Only radios are
				// limited. Uniqueness is reported only when the length is acceptable.
				if (IsRadio && Name.Length >= Radio.MaximumNameLengthIncludingNull)
				{
					m_validationResults[s_namePropertyName] = new ValidationResult(false, String.Format(CultureInfo.CurrentCulture, TelemetryResources.Error_RadioNameTooLong, Radio.MaximumNameLengthIncludingNull - 1));
				}
				else
				{
					if (!NameIsUnique)
					{
						m_validationResults[s_namePropertyName] = new ValidationResult(false, TelemetryResources.Error_MultipleSourcesHaveSameName);
					}
				}
			}
		}

		/// <summary>
		///		Validates the GSM settings.
		/// </summary>
		private void ValidateGsmSettings()
		{
			if (String.IsNullOrEmpty(PhoneNumber))
			{
				m_validationResults[s_phoneNumberPropertyName] = new ValidationResult(false, TelemetryResources.Error_EmptyPhoneNumber);
			}
			else if (!s_phoneNumberPattern.Match(PhoneNumber).Success)
			{
				// The pattern allows leading whitespace, one optional "+", then digit groups
				// separated by whitespace, with trailing whitespace allowed. "+31 20 123 4567"
				// passes, while "020-1234", "(020) 1234" and a lone "+" fail.
				m_validationResults[s_phoneNumberPropertyName] = new ValidationResult(false, TelemetryResources.Error_InvalidPhoneNumber);
			}

			// Since we're increasing the timeout by the minimum on each retry, having a minimum time above the minimum
			// would result in an awfully long retry timeout.
			if (RedialIsEnabled && RedialTimeout < GsmSerialRadio.DefaultRedialTimeout)
			{
				// The timeout is checked only while redial is on, so a disabled redial accepts any
				// value. The minimum is the same default the SourceType setter assigns to GSM
				// sources.
				m_validationResults[s_redialTimeoutPropertyName] = new ValidationResult(
					false,
					String.Format(CultureInfo.CurrentCulture, TelemetryResources.Error_RedialTimeoutBelowMinimum, GsmSerialRadio.DefaultRedialTimeout));
			}
		}
		
		/// <summary>
		///		Implements the <see cref="IDataErrorInfo.Error"/> property. Always
		///		returns an empty string.
		/// </summary>
		public string Error
		{
			get 
			{
				return String.Empty;
			}
		}


		/// <summary>
		///		Implements the <see cref="IDataErrorInfo.this[System.String]"/> method.
		/// </summary>
		/// <remarks>
		///		Returns an empty string if there's no error for a given property name, otherwise
		///		returns the associated error message.
		/// </remarks>
		public string this[string columnName]
		{
			get 
			{
				string errorMessage = String.Empty;

				ValidationResult result;
				// Names with no entry, such as DataBitCount, return an empty string, as does any
				// name before the first validation.
				if (m_validationResults.TryGetValue(columnName, out result))
				{
					// Compares by reference with the shared ValidResult. A result built as valid
					// but carrying a message, such as the unavailable serial port warning, still
					// shows its text here while leaving CanApply true.
					errorMessage = (result == ValidationResult.ValidResult ? String.Empty : result.ErrorContent.ToString());
				}

				return errorMessage; 
			}
		}


		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event.
		/// </summary>
		private void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, args);
			}
		}

		#endregion // Class Methods

		/// <summary>
		/// Matches the Dns.GetHostEntry(string) overload so that it can be run through BeginInvoke.
		/// </summary>
		private delegate IPHostEntry GetHostEntryHandler(string ip);
	}
}
