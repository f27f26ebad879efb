/*
 * Works out a checksum for one named dataset at a time over a dataset socket and reports it
 * through the CheckedDataSet event, or raises Error or Disconnected instead. A request made before
 * the socket connects is held in m_pendingDataSet and sent from the SocketConnected handler; after
 * that, Check sends it at once. Each request walks the CheckState machine: the state records which
 * reply type is expected, MessageReceived routes a matching reply to the On... handler for that
 * step, and that handler either sends the next request or finishes. Finishing and failing both
 * reset the pending name and state to Idle before raising their event.
 */
using System;
using System.Diagnostics;
using System.Net;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using IOHash = System.IO.Hashing;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// Owns the socket handler passed in: it subscribes in the constructor and detaches and
    /// disposes it in Dispose.
    /// </summary>
    internal sealed class DataSetChecker : IDisposable
    {
        /// <summary>
        /// Read only for its DynamicDataSetChecksums cache in OnDataSetGuid.
        /// </summary>
        private readonly IDevice m_device;
        /// <summary>
        /// Compared with the token a dynamic dataset reports; a match skips the set-token step,
        /// otherwise this token is written with SetDataSetGuidMessage and then sent with the
        /// duplicate and read requests.
        /// </summary>
        private readonly Guid m_patchingToken;
        private readonly String m_logSource = "DataSetChecker";
        private IDataSetSocketHandler m_dataSetSocketHandler;
        /// <summary>
        /// Starts true so Check only queues until the first SocketConnected or SocketConnectFailed;
        /// each of those handlers clears it once, so later connect events neither resend nor raise
        /// Error again.
        /// </summary>
        private Boolean m_connectPending = true;
        /// <summary>
        /// Defaults to Idle, the first enum value; while Idle every incoming message is ignored.
        /// </summary>
        private CheckState m_state;
        /// <summary>
        /// Name of the dataset being checked; null or empty means no request is in flight, and the
        /// private Check then sends nothing.
        /// </summary>
        private String m_pendingDataSet;
        /// <summary>
        /// Chooses the first request: true starts with a token lookup, false with a plain
        /// CheckDataSetMessage.
        /// </summary>
        private Boolean m_pendingDataSetIsDynamic;

        #region Constructor

        public DataSetChecker(IDevice device, IPEndPoint endPoint, IDataSetSocketHandler dataSetSocketHandler, Guid patchingToken)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }

            if (dataSetSocketHandler == null)
            {
                throw new ArgumentNullException("dataSetSocketHandler");
            }

            // An empty token is rejected because OnDataSetGuid treats an empty reported token as
            // having no token, so a match with it could never be detected.
            if (patchingToken == Guid.Empty)
            {
                throw new ArgumentNullException("patchingToken");
            }

            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Creating dataset socket handler");

            m_device = device;
            m_patchingToken = patchingToken;
            m_dataSetSocketHandler = dataSetSocketHandler;
            // Handlers are attached before Start so a connect event raised during or right after
            // Start is not missed.
            m_dataSetSocketHandler.SocketConnected += m_dataSetSocketHandler_SocketConnected;
            m_dataSetSocketHandler.SocketConnectFailed += m_dataSetSocketHandler_SocketConnectFailed;
            m_dataSetSocketHandler.SocketDisconnected += m_dataSetSocketHandler_SocketDisconnected;
            m_dataSetSocketHandler.MessageReceived += m_dataSetSocketHandler_MessageReceived;
            m_dataSetSocketHandler.Start(endPoint);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clears the request and detaches from the handler before disposing it, so no late event
        /// reaches this object; a second call skips the handler block because the field is then
        /// null.
        /// </summary>
        public void Dispose()
        {
            this.m_pendingDataSet = null;
            this.m_state = CheckState.Idle;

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
        /// Queues or sends a checksum request and throws on an empty name as well as a null one. A
        /// call while another request is pending logs an error and replaces the name and kind, so
        /// the result is reported under the newest name.
        /// </summary>
        public void Check(String dataSetName, Boolean isDynamic)
        {
            if (String.IsNullOrEmpty(dataSetName))
            {
                throw new ArgumentNullException("dataSetName");
            }

            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, m_logSource, "Retrieving checksum for " + dataSetName);

            if (!String.IsNullOrEmpty(m_pendingDataSet))
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "\"" + m_pendingDataSet + "\" checksum retrieval was already pending!");
            }

            m_pendingDataSet = dataSetName;
            m_pendingDataSetIsDynamic = isDynamic;

            // Before the first connect outcome the request only waits; the SocketConnected handler
            // will send it.
            if (m_connectPending)
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Pending: " + dataSetName);
            }
            else
            {
                Check();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sends the first request for the pending dataset and sets the state whose reply
        /// MessageReceived will accept; it does nothing when no name is pending, which happens when
        /// the socket connects before any Check call.
        /// </summary>
        private void Check()
        {
            if (!String.IsNullOrEmpty(this.m_pendingDataSet))
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Checking: " + this.m_pendingDataSet);

                DataSetMessage message = null;
                if (this.m_pendingDataSetIsDynamic)
                {
                    // Dynamic datasets first have their stored token read; the reply is a
                    // DataSetGuidMessage handled by OnDataSetGuid.
                    this.m_state = CheckState.RetrievingGuid;
                    message = new GetDataSetGuidMessage() { DataSetName = this.m_pendingDataSet };
                }
                else
                {
                    // Other datasets are checked directly and the device answers with a
                    // CheckedDataSetMessage.
                    this.m_state = CheckState.Checking;
                    message = new CheckDataSetMessage() { DataSetName = this.m_pendingDataSet };
                }

                this.m_dataSetSocketHandler.SendMessage(message);
            }
        }

        #endregion

        #region Private event handling

        private void m_dataSetSocketHandler_SocketConnected(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Dataset socket connected");

            // Only the first connect is acted on; a later reconnect neither resends nor restarts
            // the request.
            if (this.m_connectPending)
            {
                this.m_connectPending = false;
                Check();
            }
        }

        private void m_dataSetSocketHandler_SocketConnectFailed(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Failed to connect dataset socket");

            // A failure before any connect ends through OnError, which raises Error even if no
            // Check has been made yet.
            if (this.m_connectPending)
            {
                this.m_connectPending = false;
                OnError();
            }
        }

        /// <summary>
        /// Only forwards the event; the pending name and state are left as they are.
        /// </summary>
        private void m_dataSetSocketHandler_SocketDisconnected(object sender, EventArgs e)
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Dataset socket disconnected");

            OnDisconnected();
        }

        private void m_dataSetSocketHandler_MessageReceived(object sender, DataSetMessageReceivedEventArgs e)
        {
            // Throws from inside the event handler, so the exception goes to whatever raised
            // MessageReceived.
            if (e.Message == null)
            {
                throw new ArgumentException("The message cannot be null", "e");
            }

            // Messages that arrive while Idle, such as a late reply after an Error reset, are
            // dropped without logging.
            if (this.m_state != CheckState.Idle)
            {
                DataSetResponseMessage response = e.Message as DataSetResponseMessage;
                if (response != null)
                {
                    DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Info, m_logSource, "Response received: " + e.Message.GetType().Name);

                    // Stays false when the reply type does not match the current state, for
                    // example a CheckedDataSetMessage while Reading; that aborts the request
                    // through OnError.
                    Boolean handled = false;
                    switch (this.m_state)
                    {
                        // Not reached, since Idle is filtered out before the switch.
                        case CheckState.Idle:
                            handled = true;
                            break;
                        case CheckState.RetrievingGuid:
                            DataSetGuidMessage guidMessage = response as DataSetGuidMessage;
                            if (guidMessage != null)
                            {
                                handled = true;
                                OnDataSetGuid(guidMessage);
                            }
                            break;
                        case CheckState.Checking:
                            CheckedDataSetMessage checkMessage = response as CheckedDataSetMessage;
                            if (checkMessage != null)
                            {
                                handled = true;
                                OnCheckedDataSet(checkMessage);
                            }
                            break;
                        // The set-token reply has the same DataSetGuidMessage type as the lookup
                        // reply; only the state tells them apart.
                        case CheckState.SettingPatchingToken:
                            DataSetGuidMessage tokenMessage = response as DataSetGuidMessage;
                            if (tokenMessage != null)
                            {
                                handled = true;
                                OnSetPatchingToken(tokenMessage);
                            }
                            break;
                        case CheckState.Duplicating:
                            DuplicatedDataSetMessage duplicatedMessage = response as DuplicatedDataSetMessage;
                            if (duplicatedMessage != null)
                            {
                                handled = true;
                                OnDuplicatedDataSet(duplicatedMessage);
                            }
                            break;
                        case CheckState.Reading:
                            ReadDataSetDoneMessage readMessage = response as ReadDataSetDoneMessage;
                            if (readMessage != null)
                            {
                                handled = true;
                                OnReadDataSetDone(readMessage);
                            }
                            break;
                        // Any CheckState value not listed, such as one cast from an integer,
                        // throws.
                        default:
                            throw new UnexpectedEnumValueException("m_state", (Int32)m_state, typeof(CheckState));
                    }

                    if (!handled)
                    {
                        DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Unexpected response received: " + e.Message.GetType().Name);
                        OnError();
                    }
                }
                else
                {
                    // A message that is not a DataSetResponseMessage is logged but leaves the
                    // state unchanged, so the request keeps waiting for its reply.
                    DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Non dataset response received: " + e.Message.GetType().Name);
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
        /// Resets to Idle before raising Error so a handler can start a new Check without having
        /// its state wiped afterwards.
        /// </summary>
        private void OnError()
        {
            this.m_pendingDataSet = null;
            this.m_state = CheckState.Idle;

            if (Error != null)
            {
                Error(this, EventArgs.Empty);
            }
        }

        public event EventHandler<CheckedDataSetMessageEventArgs> CheckedDataSet;
        /// <summary>
        /// Chooses the path for a dynamic dataset from the token it reports: an empty token asks
        /// the device for the checksum with CheckDynamicDataSetMessage, a matching token uses the
        /// checksum cached on m_device if present, and any other token is overwritten with the
        /// patching token first. FileNotFound is reported as a result, not an error; any other
        /// error code aborts.
        /// </summary>
        private void OnDataSetGuid(DataSetGuidMessage response)
        {
            if (response.ErrorCode == Qualefen.Chp.Communication.OSError.None)
            {
                // Only filled by TryGetValue below.
                UInt32 checksum = 0;
                if (response.Token == Guid.Empty)
                {
                    this.m_state = CheckState.Checking;

                    var checkMessage = new CheckDynamicDataSetMessage() { DataSetName = this.m_pendingDataSet };
                    this.m_dataSetSocketHandler.SendMessage(checkMessage);
                }
                else if (response.Token == this.m_patchingToken)
                {
                    // A cached checksum finishes the check without another round trip.
                    if (this.m_device.DynamicDataSetChecksums.TryGetValue(this.m_pendingDataSet, out checksum))
                    {
                        OnCheckedDataSet(new CheckedDataSetMessage() { DataSetName = this.m_pendingDataSet, Checksum = checksum });
                    }
                    else
                    {
                        // Passes the lookup reply on as if it were the set-token reply: its
                        // ErrorCode is None here, so OnSetPatchingToken moves straight to
                        // Duplicating without sending SetDataSetGuidMessage.
                        OnSetPatchingToken(response);
                    }
                }
                else
                {
                    this.m_state = CheckState.SettingPatchingToken;

                    var setTokenMessage = new SetDataSetGuidMessage() { DataSetName = this.m_pendingDataSet, Token = this.m_patchingToken };
                    this.m_dataSetSocketHandler.SendMessage(setTokenMessage);
                }
            }
            else if (response.ErrorCode == Qualefen.Chp.Communication.OSError.FileNotFound)
            {
                // Indicates that the dataset does not exist.

                var checkedResponse = new CheckedDataSetMessage();
                // The checksum is not set here, so ErrorCode is what marks the dataset as missing
                // for receivers of CheckedDataSet.
                checkedResponse.ErrorCode = response.ErrorCode;
                checkedResponse.DataSetName = this.m_pendingDataSet;

                OnCheckedDataSet(checkedResponse);
            }
            else
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Failed to determine patching token: " + response.ErrorCode);
                OnError();
            }
        }

        /// <summary>
        /// Runs after the device confirms the token, or with the lookup reply when the token
        /// already matched, and asks for a duplicate tagged with the patching token.
        /// </summary>
        private void OnSetPatchingToken(DataSetGuidMessage response)
        {
            if (response.ErrorCode == Qualefen.Chp.Communication.OSError.None)
            {
                this.m_state = CheckState.Duplicating;
                var duplicateMessage = new DuplicateDataSetMessage() { DataSetName = this.m_pendingDataSet, Token = this.m_patchingToken };
                this.m_dataSetSocketHandler.SendMessage(duplicateMessage);
            }
            else
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Failed to set patching token: " + response.ErrorCode);
                OnError();
            }
        }

        /// <summary>
        /// After duplication, requests the dataset's data by name and patching token; the reply is
        /// handled by OnReadDataSetDone.
        /// </summary>
        private void OnDuplicatedDataSet(DuplicatedDataSetMessage response)
        {
            if (response.ErrorCode == Qualefen.Chp.Communication.OSError.None)
            {
                this.m_state = CheckState.Reading;
                var readMessage = new ReadDataSetMessage() { DataSetName = this.m_pendingDataSet, Token = this.m_patchingToken };
                this.m_dataSetSocketHandler.SendMessage(readMessage);
            }
            else
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Failed to duplicate dataset: " + response.ErrorCode);
                OnError();
            }
        }

        private void OnReadDataSetDone(ReadDataSetDoneMessage response)
        {
            if (response.ErrorCode == Qualefen.Chp.Communication.OSError.None)
            {
                // The checksum is a CRC-32 over all bytes of response.Data, computed here rather
                // than by the device.
                var crcHashAlgorithm = new IOHash.Crc32();
                crcHashAlgorithm.Append(response.Data);

                OnCheckedDataSet(new CheckedDataSetMessage() { DataSetName = this.m_pendingDataSet, Checksum = crcHashAlgorithm.GetCurrentHashAsUInt32() });
            }
            else
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Failed to read dataset: " + response.ErrorCode);
                OnError();
            }
        }

        /// <summary>
        /// Common end of every successful path. Clears the request before raising CheckedDataSet so
        /// a handler may start another Check; any error code other than None or FileNotFound, such
        /// as one in a device's CheckedDataSetMessage, becomes Error instead.
        /// </summary>
        private void OnCheckedDataSet(CheckedDataSetMessage response)
        {
            this.m_pendingDataSet = null;
            this.m_state = CheckState.Idle;

            if ((response.ErrorCode == Qualefen.Chp.Communication.OSError.None) ||
                (response.ErrorCode == Qualefen.Chp.Communication.OSError.FileNotFound))  // Indicates that the dataset does not exist. This is a valid checksum.
            {
                if (CheckedDataSet != null)
                {
                    CheckedDataSet(this, new CheckedDataSetMessageEventArgs(response));
                }
            }
            else
            {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, m_logSource, "Failed to check dataset: " + response.ErrorCode);
                OnError();
            }
        }

        #endregion

        /// <summary>
        /// Each value other than Idle names the request in flight and so the one reply type
        /// MessageReceived accepts. The longest dynamic path runs RetrievingGuid,
        /// SettingPatchingToken, Duplicating, then Reading; Checking serves other datasets and
        /// dynamic ones whose token is empty.
        /// </summary>
        private enum CheckState
        {
            Idle,
            RetrievingGuid,
            SettingPatchingToken,
            Duplicating,
            Reading,
            Checking
        }
    }
}
