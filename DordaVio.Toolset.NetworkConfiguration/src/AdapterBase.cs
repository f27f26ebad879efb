/*
 * Holds the shared state of one network adapter: its names, interface index, connection status,
 * DHCP flag, interface type and an observable list of address pairs. IsPiAdapterChanged is raised
 * only when IsPiAdapter actually changes value. OperationalStatusAsString turns the status into
 * display text and reads InterfaceType, so a down Ethernet adapter shows as an unplugged cable.
 * Setters are internal, so only code in the same assembly fills these values.
 */
using DordaVio;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;

namespace DordaVio.Toolset.NetworkConfiguration {
	/// <summary>
	/// Common state for one network adapter: connection status, address pairs and whether it is
	/// treated as a Lorlaria adapter.
	/// </summary>
	public abstract class AdapterBase {

		private bool m_isPiAdapter;

		public bool IsPiAdapter {
			get {
				return m_isPiAdapter;
			}
			internal set {
				// Skipping equal values keeps repeated sets from firing the event; setting true
				// twice raises it once.
				if (m_isPiAdapter != value) {
					m_isPiAdapter = value;
					OnIsPiAdapterChanged();
				}
			}
		}

		private void OnIsPiAdapterChanged() {
			// The event field is null while nothing is subscribed, so the check avoids invoking
			// null.
			if (IsPiAdapterChanged != null)
				IsPiAdapterChanged.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler IsPiAdapterChanged;

		public string ProductName { get; internal set; }

		public string ConnectionName { get; internal set; }

		public int SystemInterfaceIndex { get; internal set; }

		/// <summary>
		/// Label simply mirrors ProductName and is null until ProductName is set.
		/// </summary>
		public string Label { get { return ProductName; } }

		public OperationalStatus OperationalStatus { get; internal set; }

		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
		public string OperationalStatusAsString {
			get {
				switch (OperationalStatus) {
				case OperationalStatus.Dormant:
					return "Dormant";

				// InterfaceType must already be set for the Ethernet wording; any other type, such
				// as wireless, reads "Disconnected".
				case OperationalStatus.Down:
					if (InterfaceType == NetworkInterfaceType.Ethernet)
						return "Cable unplugged";
					else
						return "Disconnected";

				case OperationalStatus.LowerLayerDown:
					return "Lower layer down.";

				case OperationalStatus.NotPresent:
					return "Device not present";

				case OperationalStatus.Testing:
					return "Testing";

				case OperationalStatus.Unknown:
					return "Unknown";

				case OperationalStatus.Up:
					return "Connected";

				// Any value outside the seven named statuses, such as a cast integer, throws
				// instead of returning text.
				default:
					throw new UnexpectedEnumValueException("OperationalStatus", (int)OperationalStatus, typeof(OperationalStatus));
				}
			}
		}

		public ObservableCollection<IPAddressPair> IPAddressPairs {
			get { return m_ipAddressPairs; }
		}

		/// <summary>
		/// True as soon as any one address pair contains the Lorlaria subnet; false when there are
		/// no pairs.
		/// </summary>
		internal bool HasPiSubnetAddresses {
			get {
				bool hasPiSubnetAddress = false;

				foreach (var ipAddressPair in IPAddressPairs)
					if (ipAddressPair.ContainsPiSubnet) {
						hasPiSubnetAddress = true;
						break;
					}

				return hasPiSubnetAddress;
			}
		}

		internal bool DhcpEnabled { get; set; }

		internal NetworkInterfaceType InterfaceType { get; set; }

		internal string ID { get; set; }

		/// <summary>
		/// Readonly, so callers change the contents but the getter always hands back this same
		/// collection instance.
		/// </summary>
		private readonly ObservableCollection<IPAddressPair> m_ipAddressPairs = new ObservableCollection<IPAddressPair>();
	}

}
