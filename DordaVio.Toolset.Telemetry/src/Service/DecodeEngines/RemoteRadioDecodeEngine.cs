namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using DordaVio;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Offload;
    using System.Collections.ObjectModel;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Telemetry.Properties;
    using DordaVio.Toolset.Telemetry.Service.Messages;

    #region RemoteRadioDecodeEngine

    /// <summary>
    /// <para>Represents a decode engine for a remote radio received from a telemetry service over Ethernet.</para>
    /// </summary>
    /// <seealso cref="RadioDecodeEngine" />
    public sealed class RemoteRadioDecodeEngine : RadioDecodeEngine
    {
        #region Fields

        /// <summary>
        /// The server endpoint is fixed for the engine's lifetime; every restart opens a new data
        /// connection to this same endpoint.
        /// </summary>
        private readonly IPEndPoint m_server;
        /// <summary>
        /// Starts as an empty read-only map so RemoteProperties never returns null before the
        /// service publishes properties. The whole map is swapped rather than edited, so readers on
        /// other threads see either the old set or the new one.
        /// </summary>
        private IDictionary<String, String> m_remoteProperties = new ReadOnlyDictionary<String, String>(new Dictionary<String, String>());
        /// <summary>
        /// Null whenever the engine is stopped or disabled. Start and Stop use this field to decide
        /// whether there is anything to open or close.
        /// </summary>
        private TelemetryClientDataConnection m_dataConnection;
        /// <summary>
        /// True until the first connection attempt after a reset. It gates the open/close log lines
        /// so repeated reconnect cycles do not flood the log, and it is passed to the connection so
        /// it can treat the first attempt differently.
        /// </summary>
        private bool m_isFirstConnectionAttempt = true;

        private const String s_source = "Remote Radio Decode Engine";

        #endregion

        #region Construction

        /// <summary>
        /// The base is given the connection status bit field before this body runs. Start is called
        /// last, after the radio name, server name and endpoint are set, because the data
        /// connection is built from them.
        /// </summary>
        internal RemoteRadioDecodeEngine(String radioName, String serverName, String sourceName, IPEndPoint server, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService) :
          base(new RemoteRadio(radioName, serverName), pcPrivateDataSetCache, CreateConnectionStatusBitField(),
               channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            // Check the arguments.
            if (server == null) throw new ArgumentNullException("server");

            // Set the local variables.
            this.RadioName = radioName;
            this.ServerName = serverName;
            m_server = server;

            // Update the source name property.
            this.UpdateSourceName(sourceName);

            // Start the engine going.
            this.Start();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposing stops and disposes the data connection first. The base class is then released
        /// with no live stream still calling ProcessStreamData.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Ensure the connection is stopped.
                this.Stop();
            }

            // Invoke the base class' dispose method.
            base.Dispose(disposing);
        }

        #endregion

        #region Overriden Properties

        /// <summary>
        /// <para>Gets a value indicating whether or not this radio is compatible with remote telemetry services.</para>
        /// </summary>
        public override Boolean IsRemoteCompatible
        {
            // A radio that already arrives from a remote service reports itself as not
            // remote-compatible.
            get { return false; }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// <para>Gets the name of the server this engine is connected to.</para>
        /// </summary>
        /// <value>The name of the server this engine is connected to.</value>
        public String ServerName { get; private set; }
        /// <summary>
        /// <para>Gets the name of the radio being received from the telemetry service.</para>
        /// </summary>
        /// <value>The name of the radio being received from the telemetry service.</value>
        public String RadioName { get; private set; }
        /// <summary>
        /// <para>Gets a collection of properties received from the telemetry service for this engine's radio.</para>
        /// </summary>
        /// <value>A collection of properties supplied by the remote telemetry service for this engine's radio.</value>
        public IDictionary<String, String> RemoteProperties
        {
            // A CompareExchange with null for both arguments never changes the field. It acts as
            // an atomic read with a memory barrier, so a map published by SetRemoteProperties on
            // another thread is seen in full.
            get { return Interlocked.CompareExchange(ref m_remoteProperties, null, null); }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the status display for the engine. Mask 0x07 keeps the low three bits, which is
        /// enough for every status value from 0 to 5. A value with no entry, including Disabled
        /// (0), falls back to the light-gray "disabled" default.
        /// </summary>
        private static BitField CreateConnectionStatusBitField()
        {
            BitField bitField = new BitField()
            {
                Name = Resources.ConnectionStatus,
                Abbr = Resources.ConnectionStatus,
                Mask = 0x07,
                Default = new BitFieldEntry(Resources.ConnectionDisabled, System.Drawing.Color.LightGray),
                Entries =
                {
                    new BitFieldEntry()
                    {
                        Text = Resources.Connecting,
                        Color = System.Drawing.Color.GreenYellow,
                        Value = (Byte)RemoteRadioConnectionStatus.Connecting
                    },
                    new BitFieldEntry()
                    {
                        Text = Resources.Connected,
                        Color = System.Drawing.Color.LimeGreen,
                        Value = (Byte)RemoteRadioConnectionStatus.Connected
                    },
                    new BitFieldEntry()
                    {
                        Text = Resources.Disconnecting,
                        Color = System.Drawing.Color.GreenYellow,
                        Value = (Byte)RemoteRadioConnectionStatus.Disconnecting
                    },
                    new BitFieldEntry()
                    {
                        Text = Resources.Disconnected,
                        Color = System.Drawing.Color.Red,
                        Value = (Byte)RemoteRadioConnectionStatus.Disconnected
                    },
                    new BitFieldEntry()
                    {
                        Text = Resources.StreamNotFound,
                        Color = System.Drawing.Color.Orange,
                        Value = (Byte)RemoteRadioConnectionStatus.StreamNotFound
                    },
                }
            };
            return bitField;
        }
        /// <summary>
        /// Does nothing if the engine is disabled or a connection already exists, so calling it
        /// twice never opens a second stream. The status is set to Connecting before Connect is
        /// called, so a fast OnConnected or OnConnectionFailed callback can overwrite it rather
        /// than be overwritten by it.
        /// </summary>
        private void Start()
        {
            // Is this engine enabled?
            if (this.IsEnabled)
            {
                // Does this engine not have a connection?
                if (m_dataConnection == null)
                {
                    // Update the connection status.
                    this.SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Connecting, Resources.Connecting, false, false);

                    // Does this engine need to write a message to the log?
                    if (m_isFirstConnectionAttempt)
                    {
                        // Write a message to the log.
                        Log.Add(Severity.Information, s_source, "Opening connection to {0}", this.Source.Name);
                    }

                    // Create the connection.
                    m_dataConnection = new TelemetryClientDataConnection(m_server, this.RadioName, this.PCPrivateDataSetCache, this.ProcessStreamData, m_isFirstConnectionAttempt);
                    // The engine subscribes before Connect so it cannot miss the connected or
                    // failed callback of this attempt.
                    m_dataConnection.Subscribe(this);

                    // Connect the connection.
                    m_dataConnection.Connect();

                    // We are finished with the first connection attempt.
                    m_isFirstConnectionAttempt = false;
                }
            }
        }
        /// <summary>
        /// Does nothing when there is no connection. It unsubscribes before disposing, so the
        /// disposal does not call back into OnDisconnected and set the status a second time. The
        /// status it ends on depends on IsEnabled: Disconnected if enabled, Disabled if not.
        /// </summary>
        private void Stop()
        {
            // Does the engine have a connection?
            if (m_dataConnection != null)
            {
                // Update the connection status.
                this.SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Disconnecting, Resources.Disconnecting, false, false);

                // Does this engine need to write a message to the log?
                if (m_isFirstConnectionAttempt)
                {
                    // Write a message to the log.
                    Log.Add(Severity.Information, s_source, "Closing connection to {0}", this.Source.Name);
                }

                // Unsubscribe from and dispose of the connection.
                m_dataConnection.Unsubscribe(this);
                // The field is cleared after Dispose so the next Start creates a fresh connection
                // instead of reusing a disposed one.
                m_dataConnection.Dispose();
                m_dataConnection = null;

                // Does this engine need to write a message to the log?
                if (m_isFirstConnectionAttempt)
                {
                    // Write a message to the log.
                    Log.Add(Severity.Information, s_source, "Closed connection to {0}", this.Source.Name);
                }

                // Is this engine enabled?
                if (this.IsEnabled)
                {
                    // Update the connection status.
                    this.SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Disconnected, Resources.Disconnected, true, false);
                }
                else
                {
                    // Update the connection status.
                    this.SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Disabled, Resources.ConnectionDisabled, false, false);
                }
            }
        }
        /// <summary>
        /// The order must stay Stop then Start. Start does nothing while m_dataConnection is set,
        /// so Start alone would not reconnect. If the engine is now disabled, Stop leaves the
        /// status at Disabled and Start opens nothing.
        /// </summary>
        private void Restart()
        {
            // Stop and then start the connection.
            Stop();
            Start();
        }

        #endregion

        #region Protected Methods

        protected override void OnRefresh()
        {
            // Restart the connection.
            Restart();
        }

        #endregion

        #region RadioDecodeEngine Overrides

        /// <summary>
        /// <para>Performs actions needed the close the radio decode engine.</para>
        /// </summary>
        public override void Shutdown()
        {
            // Stop the connection.
            this.Stop();
        }
        /// <summary>
        /// Toggling enabled resets the first-attempt flag so the open or close that follows is
        /// logged. Restart then either opens the stream or shows the Disabled status.
        /// </summary>
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            // Invoke the base class' method.
            base.OnIsEnabledChanged(e);

            // The first connection attempt.
            m_isFirstConnectionAttempt = true;

            // Perform "refresh" operations.
            this.Restart();
        }
        /// <summary>
        /// A successful connection re-arms the first-attempt flag, so if this connection later
        /// drops, the next reconnect is logged again. Only data connections change the status;
        /// other connection types only reach the base handler.
        /// </summary>
        protected override void OnConnected(TelemetryConnection connection)
        {
            // Invoke the base class' method.
            base.OnConnected(connection);
            // The first connection attempt.
            m_isFirstConnectionAttempt = true;
            // Was the connection a data stream channel?
            if (connection is TelemetryClientDataConnection)
            {
                // Write a message to the log.
                Log.Add(Severity.Information, s_source, "Opened connection to {0}", this.Source.Name);

                // Update the connection status.
                SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Connected, Resources.Connected, false, false);
            }
        }
        /// <summary>
        /// For a data connection, a failed connect is shown as StreamNotFound. The first-attempt
        /// flag stays false, so retries that keep failing stay quiet in the log.
        /// </summary>
        protected override void OnConnectionFailed(TelemetryConnection connection)
        {
            // Invoke the base class method.
            base.OnConnectionFailed(connection);
            // Was the connection a data stream channel?
            if (connection is TelemetryClientDataConnection)
            {
                // Update the connection status.
                SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.StreamNotFound, Resources.StreamNotFound, true, false);
            }
        }
        /// <summary>
        /// Like OnConnected, an established link that drops re-arms the first-attempt flag so the
        /// next reconnect is logged.
        /// </summary>
        protected override void OnDisconnected(TelemetryConnection connection)
        {
            // Invoke the base class' method.
            base.OnDisconnected(connection);
            // The first connection attempt.
            m_isFirstConnectionAttempt = true;
            // Was the connection a data stream channel?
            if (connection is TelemetryClientDataConnection)
            {
                // Update the connection status.
                SetConnectionStatusValue((Byte)RemoteRadioConnectionStatus.Disconnected, Resources.Disconnected, true, false);
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// <para>Sets the collection of properties received from the telemetry service.</para>
        /// </summary>
        internal void SetRemoteProperties(IDictionary<String, String> properties)
        {
            // Set the collection of properties.
            Interlocked.Exchange(ref m_remoteProperties, properties);

            // Notify clients that the properties were retrieved.
            var callbacks = this.GetCallbacks<IRemoteRadioDecodeEngineCallback>();
            // Callbacks run on the calling thread after the new map is already visible through
            // RemoteProperties.
            foreach (IRemoteRadioDecodeEngineCallback callback in callbacks)
            {
                callback.OnRemotePropertiesChanged(this);
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// <para>A source that represents a remote radio.</para>
        /// </summary>
        private sealed class RemoteRadio : Source
        {
            #region Fields

            /// <summary>
            /// Caches the last state written to the disabled-radios data set. It lets
            /// UpdateDisabledRemoteRadiosDataSet skip opening the data set when nothing has
            /// changed.
            /// </summary>
            private Boolean m_presentInDisabledRemoteRadiosDataSet;
            private String m_radioName;

            #endregion

            #region Construction

            /// <summary>
            /// Both names must be non-empty; an empty name throws ArgumentNullException just as
            /// null does. The disabled-set check runs last, so a radio the user disabled earlier
            /// starts out disabled.
            /// </summary>
            public RemoteRadio(String radioName, String serverName)
            {
                // Check the arguments.
                if (String.IsNullOrEmpty(radioName)) throw new ArgumentNullException("radioName");
                if (String.IsNullOrEmpty(serverName)) throw new ArgumentNullException("serverName");

                // Set the fields.
                m_radioName = radioName;

                // Set the properties.
                this.Name = String.Format(CultureInfo.CurrentCulture, Resources.RemoteRadioNameTemplate, radioName, serverName);

                // Check if this source is enabled.
                this.CheckIfPresentInDisabledRemoteRadiosDataSet();
            }

            #endregion

            #region Source Overrides

            /// <summary>
            /// <para>Gets the type of this source.</para>
            /// </summary>
            public override SourceType SourceType
            {
                // Remote radios are reported with the same source type as custom Ethernet radios.
                get { return SourceType.CustomEthernetRadio; }
            }
            protected override void OnIsEnabledChanged(EventArgs e)
            {
                // Invoke the base class' method.
                base.OnIsEnabledChanged(e);

                // Update the "disabled" radios data set.
                this.UpdateDisabledRemoteRadiosDataSet();
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// <para>Checks if this source has been marked as disabled the "disabled" remote radios
            /// data set.</para>
            /// </summary>
            private void CheckIfPresentInDisabledRemoteRadiosDataSet()
            {
                // The data set is keyed by radio name alone, not by server. A radio with the same
                // name on another server shares the same disabled state.
                using (var disabledRemoteRadiosDataSet = DisabledRemoteRadiosDataSet.Open())
                {
                    // Is the source present in the "disabled remote radios" data set?
                    if (disabledRemoteRadiosDataSet.DisabledRadios.Contains(m_radioName))
                    {
                        // Remember that this source has been marked as disabled in the data set.
                        m_presentInDisabledRemoteRadiosDataSet = true;

                        // Update this source to be disabled.
                        this.IsEnabled = false;
                    }
                    else
                    {
                        // Remember that this radio has not been marked as disabled in the data set.
                        m_presentInDisabledRemoteRadiosDataSet = false;
                    }
                }
            }
            /// <summary>
            /// Writes to the data set only when the enabled state differs from the cached one.
            /// Contains is checked before Add and Remove, so the set never gets a duplicate entry
            /// and a missing entry is never removed.
            /// </summary>
            private void UpdateDisabledRemoteRadiosDataSet()
            {
                // Is there a difference between this source's disabled state and the last disabled state used to update
                // the "disabled" remote radios data set?
                var isEnabled = !this.IsEnabled;
                // Despite its name, the local isEnabled holds "is disabled", the value the
                // data-set flag should take.
                if (isEnabled != m_presentInDisabledRemoteRadiosDataSet)
                {
                    // Open the "disabled" remote radios data set.
                    using (var disabledRemoteRadiosDataSet = DisabledRemoteRadiosDataSet.Open())
                    {
                        // Does this source need to be marked as enabled in the "disabled" remote radios data set?
                        if (this.IsEnabled)
                        {
                            // Is this source present in the "disabled" remote radios data set?
                            if (disabledRemoteRadiosDataSet.DisabledRadios.Contains(m_radioName))
                            {
                                // Remove this source from "disabled" remote radios data set.
                                disabledRemoteRadiosDataSet.DisabledRadios.Remove(m_radioName);
                            }
                        }
                        else // The source needs to be marked as disabled in the data set.
                        {
                            // Is this source not present in the "disabled" remote radios data set?
                            if (!disabledRemoteRadiosDataSet.DisabledRadios.Contains(m_radioName))
                            {
                                // Add this source to "disabled" remote radios data set.
                                disabledRemoteRadiosDataSet.DisabledRadios.Add(m_radioName);
                            }
                        }
                    }

                    // Update whether this source is "present" in the "disabled remote radios" data set.
                    m_presentInDisabledRemoteRadiosDataSet = isEnabled;
                }
            }

            #endregion
        }

        /// <summary>
        /// <para>Defines a list of possible connection statuses for remote radios.</para>
        /// </summary>
        private enum RemoteRadioConnectionStatus : UInt16
        {
            /// <summary>
            /// <para>Remote telemetry is disabled.</para>
            /// </summary>
            Disabled = 0,
            /// <summary>
            /// These values must stay within the 0x07 mask and must match the entries in
            /// CreateConnectionStatusBitField.
            /// </summary>
            Connecting = 0x01,
            Connected = 0x02,
            Disconnecting = 0x03,
            Disconnected = 0x04,
            StreamNotFound = 0x05
        }

        #endregion
    }

    #endregion
}
