/*
 * Sends a single OS command over TCP and decodes the reply. The message is the command token in a
 * 32-byte ASCII field followed by a zero body length. The reply succeeds only if its token equals
 * the expected response token and its OSError is Success. Either way, State is set and
 * ResponseWaitHandle is signalled, so callers can wait on the handle and then read State.
 */
namespace DordaVio.Toolset.Ethernet
{
    using System;
    using System.Net;
    using System.Threading;

    using DordaVio;
    using DordaVio.Toolset.Ethernet.States;
    using Qualefen.Chp.Communication;

    internal sealed class OSTcpAcknowledgedMessageOperation : OSTcpSendMessageOperation
    {
        private const string s_source = "OSTcpRespondableMessageOperation";

        /// <summary>
        /// 32 bytes of token plus a 4-byte length is the same 36-byte header that DataSetMessage
        /// uses.
        /// </summary>
        private const int s_commandTokenLength = 32;

        private readonly string m_commandToken;

        private readonly string m_responseCommandToken;

        /// <summary>
        /// A manual-reset event stays signalled, so a caller that waits after the response has
        /// arrived returns at once.
        /// </summary>
        private ManualResetEvent m_responseWaitHandle = new ManualResetEvent(false);

        internal OSTcpAcknowledgedMessageOperation(string commandToken, string responseCommandToken, IPEndPoint endpoint, bool isLittleEndian)
            : base(endpoint.Address, s_source, endpoint.Port, isLittleEndian)
        {
            if (string.IsNullOrEmpty(commandToken))
            {
                throw new ArgumentNullException("commandToken");
            }

            if (string.IsNullOrEmpty(responseCommandToken))
            {
                throw new ArgumentNullException("responseCommandToken");
            }

            this.m_commandToken = commandToken;
            this.m_responseCommandToken = responseCommandToken;
            // Tokens are assigned before Start, so anything Start leads to sees them already set.
            this.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.m_responseWaitHandle != null)
            {
                // After disposal ResponseWaitHandle returns null.
                this.m_responseWaitHandle.Dispose();
                this.m_responseWaitHandle = null;
            }

            base.Dispose(disposing);
        }

        internal WaitHandle ResponseWaitHandle
        {
            get
            {
                return this.m_responseWaitHandle;
            }
        }

        internal OsMessageState State
        {
            get;
            private set;
        }

        protected override void OnFailed()
        {
        }

        protected override void OnSuccess()
        {
        }

        protected override ResponseResult OnDecodeResponse(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            ResponseResult requestSuccess = ResponseResult.Failed;
            string token = reader.ReadAsciiString(s_commandTokenLength);
            // A mismatched token leaves the result Failed without reading further, but State is
            // still set and the handle is still signalled below.
            if (token == this.m_responseCommandToken)
            {
                // Read the body length
                reader.Read<UInt32>();

                // Unlike the acknowledgement messages, this cast is not checked.
                var osError = (OSError)reader.Read<UInt32>();

                if (osError == OSError.Success)
                {
                    requestSuccess = ResponseResult.Success;
                }
            }

            // State is set before the handle is signalled, so a waiter that wakes and reads State
            // sees the final value.
            this.State = requestSuccess == ResponseResult.Success ? OsMessageState.Succeeded : OsMessageState.Failed;
            this.m_responseWaitHandle.Set();

            return requestSuccess;
        }

        protected override void OnEncodeMessage(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(this.m_commandToken, s_commandTokenLength);
            // Body length 0, because this command carries no body.
            writer.Write((uint)0);
        }
    }
}
