/*
 * Fetches one named data set over a socket it creates and owns, and raises RetrievedDataSet with
 * whatever retrieve reply the device sends. Retrieve stores the name, and sends it at once only
 * after the first connect result; before that, SocketConnected sends it. The first message after a
 * send settles the request: a RetrievedDataSetMessage is passed on, anything else raises Error.
 * m_connectPending, m_responsePending and m_pendingDataSet are the state shared by the public call
 * and the socket callbacks.
 */
using System;
using System.Diagnostics;
using System.Net;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// Fetches one named data set over its own socket and raises RetrievedDataSet with the device's
    /// reply.
    /// </summary>
    internal sealed class DataSetRetriever : IDisposable
    {
        private readonly String m_logSource = "DataSetRetriever";
        /// <summary>
        /// Created in the constructor and released in Dispose, which nulls it so a second Dispose
        /// skips the teardown.
        /// </summary>
        private DataSetSocketHandler m_dataSetSocketHandler;
        /// <summary>
        /// Starts true so that a Retrieve before the first connect result is only stored. The first
        /// SocketConnected or SocketConnectFailed clears it, and nothing sets it again.
        /// </summary>
        private Boolean m_connectPending = true;
        /// <summary>
        /// True from a send until the next message arrives. Only that one message is taken as the
        /// reply.
        /// </summary>
        private Boolean m_responsePending;
        /// <summary>
        /// The requested name. Null or empty means nothing is pending.
        /// </summary>
        private String m_pendingDataSet;

        #region Constructor

        public DataSetRetriever(String deviceName, IPEndPoint endPoint, Boolean isLittleEndian)
        {
            if (!String.IsNullOrEmpty(deviceName))
            {
                // Device name "X" gives the log source "DataSetRetriever (X)".
                m_logSource = m_logSource + " (" + deviceName + ")";
            }

            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Creating dataset socket handler");

            // The isLittleEndian flag goes only to the socket handler. The handlers are attached
            // before Start so that no connect event raised once Start runs is missed.
            m_dataSetSocketHandler = new DataSetSocketHandler(isLittleEndian);
            m_dataSetSocketHandler.SocketConnected += m_dataSetSocketHandler_SocketConnected;
            m_dataSetSocketHandler.SocketConnectFailed += m_dataSetSocketHandler_SocketConnectFailed;
            m_dataSetSocketHandler.SocketDisconnected += m_dataSetSocketHandler_SocketDisconnected;
            m_dataSetSocketHandler.MessageReceived += m_dataSetSocketHandler_MessageReceived;
            m_dataSetSocketHandler.Start(endPoint);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The events are detached before the handler is disposed, so no callback reaches this
        /// object during or after its teardown.
        /// </summary>
        public void Dispose()
        {
            // Cleared first so that a message arriving during teardown is not taken as the reply.
            this.m_responsePending = false;

            if (this.m_dataSetSocketHandler != null)
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Cleaning up dataset socket handler");
                this.m_dataSetSocketHandler.SocketConnected -= this.m_dataSetSocketHandler_SocketConnected;
                this.m_dataSetSocketHandler.SocketConnectFailed -= this.m_dataSetSocketHandler_SocketConnectFailed;
                this.m_dataSetSocketHandler.SocketDisconnected -= this.m_dataSetSocketHandler_SocketDisconnected;
                this.m_dataSetSocketHandler.MessageReceived -= this.m_dataSetSocketHandler_MessageReceived;
                this.m_dataSetSocketHandler.Dispose();
                this.m_dataSetSocketHandler = null;
            }

            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only one name is held. A second call replaces the first and logs an error.
        /// </summary>
        public void Retrieve(String dataSetName)
        {
            // An empty name is rejected because an empty m_pendingDataSet already stands for no
            // request.
            if (String.IsNullOrEmpty(dataSetName))
            {
                throw new ArgumentNullException("dataSetName");
            }

            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, m_logSource, "Attempting to retrieve " + dataSetName);

            if (!String.IsNullOrEmpty(m_pendingDataSet))
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "\"" + m_pendingDataSet + "\" was already pending!");
            }

            m_pendingDataSet = dataSetName;

            // Before the first connect result the name is only stored. The first SocketConnected
            // then sends it through the private Retrieve.
            if (m_connectPending)
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Pending: " + dataSetName);
            }
            else
            {
                Retrieve();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sends nothing when no name is stored, so a connect with no earlier Retrieve call leaves
        /// the retriever waiting.
        /// </summary>
        private void Retrieve()
        {
            if (!String.IsNullOrEmpty(this.m_pendingDataSet))
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Retrieving: " + this.m_pendingDataSet);

                // Only the first message after this send is taken as the reply. Later ones are
                // ignored until the next send.
                this.m_responsePending = true;

                var message = new RetrieveDataSetMessage() { DataSetName = this.m_pendingDataSet };
                this.m_dataSetSocketHandler.SendMessage(message);
            }
        }

        #endregion

        #region Private event handling

        private void m_dataSetSocketHandler_SocketConnected(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Dataset socket connected");

            // Only the first connection sends the stored request.
            if (this.m_connectPending)
            {
                this.m_connectPending = false;
                Retrieve();
            }
        }

        /// <summary>
        /// Only a failure before the first connect result raises Error. Any later failure is only
        /// logged. The stored name is kept, so the next Retrieve logs it as already pending.
        /// </summary>
        private void m_dataSetSocketHandler_SocketConnectFailed(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Failed to connect dataset socket");

            if (this.m_connectPending)
            {
                this.m_connectPending = false;
                OnError();
            }
        }

        /// <summary>
        /// A disconnect is only forwarded. m_responsePending and m_pendingDataSet stay as they are.
        /// </summary>
        private void m_dataSetSocketHandler_SocketDisconnected(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Dataset socket disconnected");

            OnDisconnected();
        }

        private void m_dataSetSocketHandler_MessageReceived(object sender, DataSetMessageReceivedEventArgs e)
        {
            // This is logged for every message, including those dropped because no reply is
            // expected.
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Response received");

            // When no send is outstanding, the message is dropped after logging. Examples are a
            // second reply or a message that arrives before the first send.
            if (this.m_responsePending)
            {
                this.m_responsePending = false;
                // IsNullOrEmpty treats String.Empty the same as null, so this marks nothing as
                // pending.
                this.m_pendingDataSet = String.Empty;

                RetrievedDataSetMessage response = e.Message as RetrievedDataSetMessage;
                if (response != null)
                {
                    if (response.ErrorCode != Qualefen.Chp.Communication.OSError.None)
                    {
                        DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Error response received: " + response.ErrorCode);
                    }

                    // Error replies are still raised through RetrievedDataSet, so listeners must
                    // check ErrorCode.
                    OnRetrievedDataSet(response);
                }
                else
                {
                    // Covers both null and wrong-type messages. The pending flag is already
                    // cleared, so a proper reply arriving later is ignored.
                    DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Unexpected response received: " + (e.Message != null ? e.Message.GetType().Name : "null"));
                    // State was cleared above, so a handler of this Error can start a new Retrieve
                    // at once.
                    OnError();
                }
            }
        }

        public event EventHandler Disconnected;
        private void OnDisconnected()
        {
            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }

        public event EventHandler Error;
        /// <summary>
        /// Unlike the checker's OnError, this changes no state. Each caller clears whatever state
        /// it needs before calling it.
        /// </summary>
        private void OnError()
        {
            if (Error != null)
            {
                Error(this, EventArgs.Empty);
            }
        }

        public event EventHandler<RetrievedDataSetMessageEventArgs> RetrievedDataSet;
        /// <summary>
        /// By this point the pending name and flag are already cleared. A RetrievedDataSet handler
        /// can therefore call Retrieve for the next set without the already pending log. If no
        /// listener is attached, the reply is dropped.
        /// </summary>
        private void OnRetrievedDataSet(RetrievedDataSetMessage response)
        {
            if (RetrievedDataSet != null)
            {
                RetrievedDataSet(this, new RetrievedDataSetMessageEventArgs(response));
            }
        }

        #endregion
    }
}
