/*
 * Tracks the current presence details of one discovered device and its ancillary devices, and
 * batches changes so listeners are told once. Assigning Details, AddAncillaryDevice and
 * RemoveAncillaryDevice only set a pending-change flag; DetailsChanged fires when RaiseChange is
 * called later, so callers apply a round of updates and then call RaiseChange. Each ancillary is
 * held twice: as full presence details in a private dictionary, and as an
 * EthernetDeviceContextInfo entry keyed by device name inside the current Details.
 */
using System;
using System.Collections.Generic;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication.Discovery
{
    internal class DevicePresenceContext : IDevicePresenceContext
    {
        #region Fields

        private const string s_source = "Device Presence Context";

        private DevicePresenceDetails m_details;

        /// <summary>
        /// Keys are matched through AncillaryDeviceInfoEqualityComparer.Instance rather than the
        /// key type's own equality; the values are what AncillaryDevices returns.
        /// </summary>
        private readonly Dictionary<AncillaryDeviceKey, AncillaryDevicePresenceDetails> m_ancillaryDeviceDetails =
            new Dictionary<AncillaryDeviceKey, AncillaryDevicePresenceDetails>(AncillaryDeviceInfoEqualityComparer.Instance);

        /// <summary>
        /// Set by any change not yet reported; cleared only by RaiseChange.
        /// </summary>
        private bool m_haveChanges;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Leaves Details null; it must be assigned before AddAncillaryDevice or
        /// RemoveAncillaryDevice, which both dereference Details.
        /// </summary>
        public DevicePresenceContext()
        {
            
        }

        public DevicePresenceContext(DevicePresenceDetails details )
        {
            if (details == null) { throw new ArgumentNullException("details"); }

            m_details = details;
        }

        #endregion // Constructors

        #region IDevicePresenceContext Members

        public DevicePresenceDetails Details
        {
            get
            {
                return m_details;
            }
            set
            {
                // The flag and the ancillary map belong to the old details and are carried over to
                // the new value below; with no previous details the flag stays false and nothing
                // is carried.
                bool mayDiscoverAsEmpty = false;
                Dictionary<string, EthernetDeviceContextInfo> ancillaries = null;
                if (m_details != null)
                {
                    mayDiscoverAsEmpty = m_details.DeviceNameMayDiscoverAsEmpty;
                    ancillaries = m_details.Ancillaries;
                }

                bool localAddressDiffers;
                // Compares everything except ancillaries and the flag; a null on either side
                // counts as unequal, so the first assignment, or assigning null, always marks a
                // change.
                if (!DevicePresenceDetailsEqualityComparer.Equals(m_details, value, out localAddressDiffers))
                {
                    // Only the local address differs, so Routing is asked for the local address
                    // that reaches the device's connectivity address. Example: old local is A, the
                    // new value reports B, and routing resolves A: no change is flagged and value
                    // is cloned back to A.
                    if (localAddressDiffers)
                    {
                        System.Net.IPAddress localIPAddress;
                        if (Routing.GetLocalAddressForDestinationUsingIcmpEcho(value.LocalIPAddress, value.ConnectivityEndPoint.Address, out localIPAddress))
                        {
                            if (!localIPAddress.Equals(m_details.LocalIPAddress)) { m_haveChanges = true; }
                            if (!localIPAddress.Equals(value.LocalIPAddress))
                            {
                                // The clone is shallow, so its Ancillaries dictionary is the same
                                // instance as the one in the passed-in value.
                                value = value.MemberwiseCloneWithNewLocalIPAddress(localIPAddress);
                            }
                        }
                        else
                        {
                            // Resolution failed, so the reported local address is kept and counted
                            // as a change.
                            m_haveChanges = true;
                        }
                    }
                    else
                    {
                        m_haveChanges = true;
                    }
                }

                // Stored even when nothing differs, so the newest object, possibly the clone,
                // replaces the old one.
                m_details = value;
                if (m_details != null)
                {
                    m_details.DeviceNameMayDiscoverAsEmpty = mayDiscoverAsEmpty;

                    if (ancillaries != null)
                    {
                        // Old ancillaries are added only where the new details lack that name;
                        // entries already in the new value win.
                        foreach (var kvp in ancillaries)
                        {
                            if (!this.Details.Ancillaries.ContainsKey(kvp.Key))
                            {
                                this.Details.Ancillaries.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }
                }
            }
        }

        public event EventHandler DetailsChanged;

        protected virtual void OnDetailsChanged(EventArgs args)
        {
            if (DetailsChanged != null)
            {
                DetailsChanged(this, args);
            }
        }

        #endregion // IDevicePresenceContext Members

        #region IBaseDevicePresenceContext Members

        /// <summary>
        /// Adds or updates an ancillary device for the device whose context this is.
        /// If the same key already exists and the details are different, updates the device to use the new information.
        /// </summary>
        /// <param name="key">Key to identify the device.</param>
        /// <param name="details">Ancillary device information.</param>
        /// <returns>
        /// <c>true</c> if the ancillary device was added to the context or the details for an
        /// existing device updated to new details; otherwise, <c>false</c>.
        /// </returns>
        public bool AddAncillaryDevice(AncillaryDeviceKey key, AncillaryDevicePresenceDetails details)
        {
            if (key == null) { throw new ArgumentNullException("key"); }
            if (details == null) { throw new ArgumentNullException("details"); }

            bool changed = false;

            // This name-keyed entry is overwritten on every call, even when false is returned, so
            // it always mirrors the latest details; two keys with the same DeviceName share one
            // entry.
            this.Details.Ancillaries[key.DeviceName] =
                new EthernetDeviceContextInfo(key.DeviceName, details.IPAddress, details.OSPort, details.IsLittleEndian);

            AncillaryDevicePresenceDetails existing;
            if (!m_ancillaryDeviceDetails.TryGetValue(key, out existing))
            {
                m_ancillaryDeviceDetails.Add(key, details);
                changed = true;
                m_haveChanges = true;
            }
            else
            {
                // Equal details still replace the stored instance but do not count as a change.
                if (!AncillaryDevicePresenceDetailsEqualityComparer.Instance.Equals(existing, details))
                {
                    changed = true;
                    m_haveChanges = true;
                }
                m_ancillaryDeviceDetails[key] = details;
            }

            return changed;
        }

        /// <summary>
        /// Removes an ancillary device previously added with <see cref="AddAncillaryDevice(AncillaryDeviceKey,AncillaryDevicePresenceDetails)"/>.
        /// </summary>
        /// <param name="key">Key to identify the device.</param>
        /// <returns><c>true</c> if the device existed and is removed; otherwise, <c>false</c>.</returns>
        public bool RemoveAncillaryDevice(AncillaryDeviceKey key)
        {
            if (key == null) { throw new ArgumentNullException("key"); }

            bool changed = false;

            // The name entry is removed whether or not the key was tracked; the result reflects
            // only the private dictionary.
            this.Details.Ancillaries.Remove(key.DeviceName);

            if (m_ancillaryDeviceDetails.Remove(key))
            {
                changed = true;
                m_haveChanges = true;
            }

            return changed;
        }

        /// <summary>
        /// Indicates if there are any changes that have not been notified via DetailsChanged, and issues a notification if there are such changes.
        /// </summary>
        public void RaiseChange()
        {
            if (m_haveChanges)
            {
                // Cleared before raising, so changes made inside a handler set the flag again and
                // are reported by a later RaiseChange instead of being lost.
                m_haveChanges = false;

                Log.Add(Severity.Debug, s_source, "Context Changed");

                OnDetailsChanged(EventArgs.Empty);
            }
        }

        public IEnumerable<AncillaryDevicePresenceDetails> AncillaryDevices
        {
            // A live view over the dictionary values, not a snapshot; adding or removing a device
            // while enumerating makes the enumerator throw.
            get { return m_ancillaryDeviceDetails.Values; }
        }

        #endregion IBaseDevicePresenceContext Members
    }
}
