/*
 * Holds the host location and port of a toolset server source and stores them in binary after the
 * base Source state. Serialize writes a version number first, and Deserialize reads the same
 * fields back in the same order. Setting Location or Port raises change events only when the value
 * actually changes. Address is not stored: each read turns the current location into an IPv4
 * address, using DNS when the location is not a literal IP.
 */
namespace DordaVio.Toolset.Telemetry
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    using DordaVio.Toolset.Telemetry.Properties;

    #endregion

    /// <summary>
    /// <para>Represents a source that originates in a toolset server.</para>
    /// </summary>
    public sealed class ToolsetServerSource : Source
    {
        #region Instance Member Fields

        private int m_port;
        private string m_location;

        #endregion

        #region Constructors

        internal ToolsetServerSource()
        {
        }

        #endregion

        #region Constants

        /// <summary>
        /// Serialize writes this number before anything else. Deserialize accepts any stored number
        /// up to this one and throws for a larger one.
        /// </summary>
        private const int s_currentVersion = 1;

        #endregion

        #region Methods

        /// <summary>
        /// <para>Deserializes the persisted object from the specified binary reader.</para>
        /// </summary>
        /// <param name="reader">
        /// <para>The reader to read state from..</para>
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="reader"/> is <see langword="null"/>.</para>
        /// </exception>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The version must be read first because Serialize writes it before the base state. A
            // stream stamped 1 or lower loads, while one stamped 2 throws.
            if (reader.ReadInt32() > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(Resources.PersistenceVersionTooNew);
            }

            // This order (base state, then location, then port) must match Serialize exactly, or
            // the fields will be read from the wrong positions.
            base.Deserialize(reader);
            m_location = reader.ReadString();
            m_port = reader.ReadInt32();
        }

        /// <summary>
        /// <para>Serializes the persisted object to the specified binary writer.</para>
        /// </summary>
        /// <param name="writer">
        /// <para>The writer to store state on.</para>
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="writer"/> is <see langword="null"/>.</para>
        /// </exception>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);
            // A null location is written as an empty string, so after a round trip Location is
            // empty rather than null, and Address then returns IPAddress.None.
            writer.Write(m_location ?? string.Empty);
            writer.Write(m_port);
        }
        #endregion

        #region Properties

        public string Location
        {
            get
            {
                return m_location;
            }
            set
            {
                // An empty string is rejected here too, and it also throws ArgumentNullException.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("value");
                }

                // AddressChanged is raised before LocationChanged, because Address is computed
                // from the location on every read.
                if (m_location != value)
                {
                    m_location = value;
                    this.OnAddressChanged(EventArgs.Empty);
                    this.OnLocationChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler LocationChanged;

        private void OnLocationChanged(EventArgs args)
        {
            if (this.LocationChanged != null)
            {
                this.LocationChanged(this, args);
            }
        }

        public IPAddress Address
        {
            get
            {
                // IPAddress.None is the result when the location is null or empty.
                IPAddress address = IPAddress.None;

                // A literal IP string is parsed directly, with no DNS lookup. If parsing fails,
                // TryParse sets address to null and the code falls through to a DNS lookup, which
                // blocks the caller on every read.
                if (!string.IsNullOrEmpty(m_location) && !IPAddress.TryParse(m_location, out address))
                {
                    try
                    {
                        // Only the first IPv4 entry is used. FirstOrDefault gives null when the
                        // host resolves only to IPv6 addresses.
                        address = Dns.GetHostEntry(m_location)
                                     .AddressList
                                     .FirstOrDefault(entry => entry.AddressFamily == AddressFamily.InterNetwork);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // The length of hostName is greater than 255 characters.
                    }
                    catch (SocketException)
                    {
                        // An error is encountered when resolving hostNameOrAddress.
                    }
                    catch (ArgumentException)
                    {
                        // hostNameOrAddress is an invalid IP address.
                    }

                    // Null here comes from either a failed lookup, where address keeps the null
                    // left by TryParse, or a host with no IPv4 entry. Both cases become
                    // IPAddress.None.
                    if (address == null)
                    {
                        address = IPAddress.None;
                    }
                }

                return address;
            }
        }

        public event EventHandler AddressChanged;

        private void OnAddressChanged(EventArgs args)
        {
            if (this.AddressChanged != null)
            {
                this.AddressChanged(this, args);
            }
        }

        public int Port
        {
            get
            {
                return m_port;
            }
            set
            {
                // The valid range is 0 through 65535: 0 is accepted and 65536 throws.
                if (value < 0 || value > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                // Assigning the current value again raises no PortChanged event.
                if (!m_port.Equals(value))
                {
                    m_port = value;
                    this.OnPortChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler PortChanged;

        private void OnPortChanged(EventArgs args)
        {
            if (this.PortChanged != null)
            {
                this.PortChanged(this, args);
            }
        }

        public override SourceType SourceType
        {
            get
            {
                // Every instance reports ToolsetServer, whatever its location or port.
                return SourceType.ToolsetServer;
            }
        }

        #endregion
    }
}
