#pragma warning disable SA1101 // Prefix local calls with this
using System;
using System.Net;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Provide information about the availability and presence of an auxiliary device.
    /// </summary>
    internal sealed class AuxiliaryDevicePresenceContext : IAuxiliaryDevicePresenceContext
    {
        private AncillaryDevicePresenceDetails m_details;
        private bool m_haveChanges;

        private const string s_source = "Auxiliary Device Presence Context";

        /// <summary>
        /// Initializes a new AuxiliaryDevicePresenceContext instance with default property values.
        /// </summary>
        internal AuxiliaryDevicePresenceContext()
        {
        }

        /// <summary>
        /// Initializes a new AuxiliaryDevicePresenceContext instance.
        /// </summary>
        /// <param name="details">Details about the device the context references.</param>
        internal AuxiliaryDevicePresenceContext(AncillaryDevicePresenceDetails details)
        {
            if (details == null)
            {
                throw new ArgumentNullException("details");
            }
            m_details = details;
        }
        
        /// <inheritdoc/>
        public AncillaryDevicePresenceDetails Details
        {
            get
            {
                return m_details;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                bool onlyLocalAddressDiffers;
                // With m_details still null (default constructor) Equals returns false with the
                // flag unset, so the first assignment counts as a change.
                if (!AncillaryDevicePresenceDetailsEqualityComparer.Equals(m_details, value, out onlyLocalAddressDiffers))
                {
                    if (onlyLocalAddressDiffers)
                    {
                        // determine which local address will actually be used to connect with.
                        IPAddress actualLocal;

                        // ping the remote using Icmp echo to discover the local address used.
                        if (Routing.GetLocalAddressForDestinationUsingIcmpEcho(value.LocalIPAddress, value.ConnectivityEndPoint.Address, out actualLocal))
                        {
                            // if the new address replaced the old we need to update the context.
                            if (!actualLocal.Equals(m_details.LocalIPAddress))
                            {
                                // Marks a change only if the route-chosen local address differs
                                // from the current one; if the route still uses the old address,
                                // the change is ignored.
                                m_haveChanges = true;
                            }

                            // if the new address does not match the new connection target address we may have to tweak it slightly.
                            if (!actualLocal.Equals(value.LocalIPAddress))
                            {
                                // Stores the address the route actually uses, so later comparisons
                                // are made against the real local address.
                                value = value.MemberwiseCloneWithNewLocalIPAddress(actualLocal);
                            }
                        }
                        else
                        {
                            // something went wrong. treat it all as changed.
                            m_haveChanges = true;
                        }
                    }
                    else
                    {
                        m_haveChanges = true;
                    }
                }
                // The new details are always stored, even when nothing is marked changed.
                m_details = value;
            }
        }

        /// <inheritdoc/>
        public event EventHandler DetailsChanged;

        private void OnDetailsChanged(EventArgs args)
        {
            if (DetailsChanged != null)
            {
                DetailsChanged(this, args);
            }
        }

        /// <inheritdoc/>
        public void RaiseChange()
        {
            // Changes build up across setter calls and raise a single event; the flag is cleared
            // before the handlers run.
            if (m_haveChanges)
            {
                m_haveChanges = false;
                Log.Add(Severity.Debug, s_source, "Context Changed");
                OnDetailsChanged(EventArgs.Empty);
            }
        }
    }
}
