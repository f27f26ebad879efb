/*
 * Serves one telemetry client connection: it accepts the socket, tells the client about the
 * service's remote-compatible radio decode engines and their properties, and can hand the
 * connection to one radio as a data stream. Every RadioDecodeEngine in the service's DecodeEngines
 * collection is hooked for enabled-state and engine callbacks, and additions and removals are
 * followed through CollectionChanged. Radio information is published only while
 * m_isSubscribedToRadios is 1. The flag is set when the client subscribes and cleared on
 * disconnect or when the final message has been sent. After the final message, the connection gets
 * a TelemetryDataStreamSender, and QueueData forwards packets to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using DordaVio.Toolset.Telemetry.Service.Messages;

namespace DordaVio.Toolset.Telemetry.Service
{
    public sealed class TelemetryServerConnection : TelemetryConnection, IDecodeEngineCallback
    {
        /// <summary>
        /// Created in OnFinalMessageSent; until then QueueData drops packets.
        /// </summary>
        private TelemetryDataStreamSender m_dataStreamSender;
        
        /// <summary>
        /// Captured at construction, so the deferred Dispose in OnHandleRequestDataStream runs on
        /// the constructing thread's dispatcher.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Throws ArgumentNullException for a null service or socket. Radios already in the
        /// collection are hooked here, before Accept; radios added later are hooked by
        /// DecodeEngines_CollectionChanged.
        /// </summary>
        internal TelemetryServerConnection(ListeningSocket listeningSocket, PCPrivateDataSetCache pcPrivateDataSetCache,
            TelemetryService telemetryService)
            : base(pcPrivateDataSetCache, "TelemetryServerConnection", telemetryService, isFirstConnectionAttempt: true)
        {
            if (telemetryService == null)
                throw new ArgumentNullException("telemetryService");
            if (listeningSocket == null)
                throw new ArgumentNullException("listeningSocket");
            
            TelemetryService.DecodeEngines.CollectionChanged += DecodeEngines_CollectionChanged;
            HookupRadios(TelemetryService.DecodeEngines.OfType<RadioDecodeEngine>());

            Accept(listeningSocket);
        }

        /// <summary>
        /// Unhooks every radio and the collection handler before disconnecting, so engine callbacks
        /// stop reaching this connection once it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (TelemetryService != null)
                {
                    UnhookRadios(TelemetryService.DecodeEngines.OfType<RadioDecodeEngine>());
                    TelemetryService.DecodeEngines.CollectionChanged -= DecodeEngines_CollectionChanged;
                }
                Disconnect();
                if (m_dataStreamSender != null)
                {
                    m_dataStreamSender.Dispose();
                    m_dataStreamSender = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// 1 while the client is subscribed to radio updates, otherwise 0. It is read and written
        /// with Interlocked, so handlers running on other threads see the current value.
        /// </summary>
        private int m_isSubscribedToRadios;

        /// <summary>
        /// Removed radios are unhooked before the list is republished. New radios are hooked
        /// afterwards, and HookupRadios publishes their properties if the client is subscribed.
        /// </summary>
        void DecodeEngines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                UnhookRadios(e.OldItems.OfType<RadioDecodeEngine>());
            }
            // CompareExchange with equal comparand and value reads the flag atomically without
            // changing it.
            if (Interlocked.CompareExchange(ref m_isSubscribedToRadios, 0, 0) == 1)
            {
                PublishRadios();
            }

            if (e.NewItems != null)
            {
                HookupRadios(e.NewItems.OfType<RadioDecodeEngine>());
            }
        }
        
        private void HookupRadios(IEnumerable<RadioDecodeEngine> radios)
        {
            // The flag is read once, so every radio in this batch is treated the same way.
            var isSubscribed = Interlocked.CompareExchange(ref m_isSubscribedToRadios, 0, 0) == 1;

            foreach (var engine in radios)
            {
                engine.IsEnabledChanged += radio_IsEnabledChanged;
                engine.Subscribe(this);
                if (isSubscribed)
                {
                    PublishRadioProperties(engine);
                }
            }
        }

        private void UnhookRadios(IEnumerable<RadioDecodeEngine> radios)
        {
            foreach (var engine in radios)
            {
                engine.Unsubscribe(this);
                engine.IsEnabledChanged -= radio_IsEnabledChanged;
            }
        }

        void radio_IsEnabledChanged(object sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref m_isSubscribedToRadios, 0, 0) == 1)
            {
                PublishRadioProperties((RadioDecodeEngine)sender);
            }
        }
        
        /// <summary>
        /// Protocol version 1 clients are sent device-ID mappings; every other version is sent
        /// device-property mappings.
        /// </summary>
        protected override void OnConnected()
        {
            base.OnConnected();
            QueueMessage(new SubscribeTelemetryKeysMessage());
            if (ActiveProtocolVersion == 1u)
            {
                QueueMessage(new SubscribeDeviceIdMappingsMessage());
            }
            else
            {
                QueueMessage(new SubscribeDevicePropertyMappingsMessage());
            }
        }

        protected override void OnHandleSubscribeRadios()
        {
            base.OnHandleSubscribeRadios();

            Interlocked.Exchange(ref m_isSubscribedToRadios, 1);
            PublishRadios();
        }

        /// <exception cref="ArgumentNullException"><paramref name="radioName" />  is <c>null</c> or empty.</exception>
        protected override void OnHandleRequestDataStream(string radioName)
        {
            if (string.IsNullOrEmpty(radioName))
                throw new ArgumentNullException("radioName");
            base.OnHandleRequestDataStream(radioName);
            // The connection is handed to a radio only if the service actually removed it from its
            // connection list; otherwise the request is ignored. For an unknown radio name, the
            // request is logged and Dispose is queued on the dispatcher instead of running inside
            // this handler.
            if (TelemetryService.RemoveConnection(this))
            {
                var radio = TelemetryService.DecodeEngines.GetRemoteCompatibleRadios().
                    Where(r => r.Name == radioName).FirstOrDefault();
                if (radio != null)
                {
                    radio.AddDataConnection(this);
                }
                else
                {
                    AddLogEntry(Severity.Warning, "Client has requested data from unknown radio \"{0}\" - closing connection", radioName);
                    m_dispatcher.BeginInvoke(new Action(() => Dispose()));
                }
            }
        }

        /// <summary>
        /// Clears the flag so radio updates stop being queued, then wraps the same TCP connection
        /// in the data-stream sender.
        /// </summary>
        protected override void OnFinalMessageSent(TcpConnection connection)
        {
            Interlocked.Exchange(ref m_isSubscribedToRadios, 0);
            m_dataStreamSender = new TelemetryDataStreamSender(connection);
        }

        protected override void OnDisconnected()
        {
            base.OnDisconnected();

            // Pending stream data is cleared but the sender is kept; Dispose is what releases it.
            Interlocked.Exchange(ref m_isSubscribedToRadios, 0);
            if (m_dataStreamSender != null)
            {
                m_dataStreamSender.ClearDataQueue();
            }
        }


        /// <summary>
        /// Sends the name list first, then one properties message per radio, so the client knows
        /// every radio before it receives that radio's properties.
        /// </summary>
        void PublishRadios()
        {
            var radios = TelemetryService.DecodeEngines.GetRemoteCompatibleRadios();
            AddLogEntry(Severity.Debug, "Sending {0} radio(s)", radios.Count);
            QueueMessage(new PublishRadiosMessage(radios.Select(radio => radio.Name).ToList()));

            foreach (var radio in radios)
            {
                PublishRadioProperties(radio);
            }
        }

        void PublishRadioProperties(RadioDecodeEngine engine)
        {
            var name = engine.Name;
            var isEnabled = engine.IsEnabled;
            var connectionMessage = engine.ConnectionMessage;
            var source = engine.SourceName;

            var properties = new Dictionary<string, string>();
            properties[Resources.PropertyName_Enabled] = isEnabled ? Resources.Yes : Resources.No;
            properties[Resources.PropertyName_Connection] = connectionMessage;
            properties[Resources.PropertyName_Source] = source;

            if (properties.Any())
            {
                AddLogEntry(Severity.Debug, "Sending {0} properties for radio '{1}'", properties.Count, name);
                QueueMessage(new PublishRadioPropertiesMessage(name, properties));
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null or empty packet. Packets are dropped until the
        /// data-stream sender exists.
        /// </summary>
        public void QueueData(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new ArgumentNullException("packet");
            if (m_dataStreamSender != null)
            {
                m_dataStreamSender.QueueData(packet);
            }
        }

        void IDecodeEngineCallback.OnConnected(DecodeEngine engine)
        {
            //Ignore for now.
        }

        void IDecodeEngineCallback.OnDisconnected(DecodeEngine engine)
        {
            //Ignore for now.
        }

        void IDecodeEngineCallback.OnStateChanged(DecodeEngine engine)
        {
            //Ignore for now.
        }

        /// <summary>
        /// Only source-name and connection-message changes are republished to a subscribed client.
        /// </summary>
        void IDecodeEngineCallback.OnSourceNameChanged(DecodeEngine engine)
        {
            if (Interlocked.CompareExchange(ref m_isSubscribedToRadios, 0, 0) == 1)
            {
                PublishRadioProperties((RadioDecodeEngine) engine);
            }
        }

        void IDecodeEngineCallback.OnConnectionMessageChanged(DecodeEngine engine)
        {
            if (Interlocked.CompareExchange(ref m_isSubscribedToRadios, 0, 0) == 1)
            {
                PublishRadioProperties((RadioDecodeEngine)engine);
            }
        }

        void IDecodeEngineCallback.OnConnectionStatusMessageChanged(DecodeEngine engine)
        {
            //Ignore for now.
        }
    }
}
