using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a custom Ethernet telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class CustomEthernetRadio : Radio
	{
		/// <summary>
		/// Initializes a new instance of the CustomEthernetRadio class.
		/// </summary>
		internal CustomEthernetRadio()
		{
		}

		/// <summary>
		/// When overridden in a derived class, this method reads all persistent
		/// data from its source, and updates the values of that object to match.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="reader">The binary reader that can be used to retrieve
		/// persistent data.</param>
		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				{ throw new ArgumentNullException("reader"); }

			// Each class level writes its own version number before its fields, so a stream holds
			// one version prefix per level of the class hierarchy, innermost class first.
			int version = reader.ReadInt32();
			// A stream written by a newer build is rejected rather than read with a layout this
			// code does not know.
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}

			// Version 1 streams were written before radios had names, so Upgrade reads the base
			// data and assigns a generated name instead of reading the Radio layer normally.
			if (version == 1)
				{ Upgrade(reader); }
			else
				{ base.Deserialize(reader); }

			// Location and port must be read in the same order Serialize writes them.
			m_location = reader.ReadString();
			m_port = reader.ReadInt32();
			// The resolved address is not stored, so it is recomputed from the location on every
			// load, which may do a DNS lookup. A location never set is saved empty and leaves the
			// address IPAddress.None.
			if (!string.IsNullOrEmpty(m_location))
				{ UpdateAddressFromLocation(m_location); }
		}

		/// <summary>
		/// When overridden in a derived class, this method writes all
		/// persistent data to its target.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="writer">The binary writer that can be used to store
		/// persistent data.</param>
		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				{ throw new ArgumentNullException("writer"); }

			// Always writes the current version, so a stream saved here is never in the version 1
			// layout again.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			writer.Write(m_location ?? string.Empty);
			writer.Write(m_port);
		}

		/// <summary>
		/// Gets or sets the location of the radio.
		/// </summary>
		/// <value>Network location IP or host name.</value>
		public string Location
		{
			get
			{
				return m_location;
			}
			set
			{
				// Null and empty are both rejected, and the same exception type is used for
				// either.
				if (string.IsNullOrEmpty(value))
					{ throw new ArgumentNullException("value"); }

				if (m_location != value)
				{
					// The address is resolved before the location is stored, so AddressChanged
					// fires before LocationChanged and while Location still holds the old value.
					UpdateAddressFromLocation(value);
					m_location = value;
					OnLocationChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the radio location has changed.
		/// </summary>
		public event EventHandler LocationChanged;

		/// <summary>
		/// This method raises the <see cref="LocationChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnLocationChanged(EventArgs args)
		{
			if (LocationChanged != null)
				{ LocationChanged(this, args); }
		}

		/// <summary>
		/// Updates the address from a string that could be an IP address or URL.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="value">Value of the radio location, where it can be an
		/// IP address or URL.</param>
		private void UpdateAddressFromLocation(string value)
		{
			IPAddress address;
			// A literal IP address is used as given, with no DNS lookup.
			if (IPAddress.TryParse(value, out address))
			{
				Address = address;
				return;
			}

			try
			{
				// Only the first IPv4 address is kept; a host that resolves only to IPv6 ends up
				// as IPAddress.None.
				address = Dns.GetHostEntry(value).AddressList
					.FirstOrDefault(entry => entry.AddressFamily ==
						AddressFamily.InterNetwork);
				if (address == null)
					{ address = IPAddress.None; }
			}
			catch (ArgumentOutOfRangeException) { address = IPAddress.None; }
			catch (SocketException) { address = IPAddress.None; }
			catch (ArgumentException) { address = IPAddress.None; }
			Address = address;
		}

		/// <summary>
		/// Gets or sets the dotted-quad IP address of the radio.
		/// </summary>
		/// <value>The dotted-quad IP address of the radio.</value>
		public IPAddress Address
		{
			get
			{
				return m_address;
			}
			private set
			{
				// Equals is called on the current address, which starts as IPAddress.None, so it
				// is never null here; an unchanged address raises no event.
				if (!m_address.Equals(value))
				{
					m_address = value;
					OnAddressChanged(EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// Occurs when the radio's dotted-quad IP address has changed.
		/// </summary>
		public event EventHandler AddressChanged;

		/// <summary>
		/// This method raises the <see cref="AddressChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnAddressChanged(EventArgs args)
		{
			if (AddressChanged != null)
				{ AddressChanged(this, args); }
		}

		/// <summary>
		/// Gets or sets the network port that the radio is connected to.
		/// </summary>
		///
		/// <value>Network location port.</value>
		public int Port
		{
			get { return m_port; }
			set
			{
				// Accepts 0 through 65535, the full range of a TCP or UDP port number.
				if ((value < 0) || (value > 65535))
					{ throw new ArgumentOutOfRangeException("value"); }

				if (!m_port.Equals(value))
				{
					m_port = value;
					OnPortChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs whenever the PortChanged value has changed.
		/// </summary>
		public event EventHandler PortChanged;

		/// <summary>
		/// Raises the <see
		/// cref="PortChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnPortChanged(EventArgs args)
		{
			if (PortChanged != null)
				{ PortChanged(this, args); }
		}

		/// <summary>
		/// Returns the type of telemetry generator that should deal with components
		/// of this type.
		/// </summary>
		///
		/// <value>One of the <see cref="Telemetry.SourceType"/> values specifying
		/// the type of telemetry source that this object represents.</value>
		public override SourceType SourceType
		{
			get
			{
				return SourceType.CustomEthernetRadio;
			}
		}

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 2;

		/// <summary>
		/// Radio port location.
		/// </summary>
		private int m_port;

		/// <summary>
		/// Radio location IP or host name.
		/// </summary>
		private string m_location;

		/// <summary>
		/// Address of the radio that indicates its network location.
		/// </summary>
		private IPAddress m_address = IPAddress.None;
	}
}
