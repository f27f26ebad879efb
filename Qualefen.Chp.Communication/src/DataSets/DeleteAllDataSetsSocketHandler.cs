using System;
using System.Net;

using Qualefen.Chp.Communication.DataSets.Messages;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Asks a device to delete all its data sets, or only the dynamic ones; the device answers
    /// with a <see cref="DeletedAllDataSetsMessage"/>.
    /// </summary>
    public class DeleteAllDataSetsSocketHandler : DataSetMessageSocketHandler
    {
        private readonly bool m_dynamic;

        /// <summary>
        /// Creates a new, unconnected handler.
        /// </summary>
        /// <param name="remoteEndPoint">The device's data set end point.</param>
        /// <param name="timeout">The socket timeout.</param>
        /// <param name="isLittleEndian">Whether the device is little-endian.</param>
        /// <param name="dynamic"><c>true</c> to delete only the dynamic data sets.</param>
        public DeleteAllDataSetsSocketHandler(IPEndPoint remoteEndPoint, TimeSpan timeout, bool isLittleEndian, bool dynamic)
            : base(remoteEndPoint, timeout, isLittleEndian)
        {
            m_dynamic = dynamic;
        }

        /// <inheritdoc/>
        protected override DataSetMessage CreateRequest()
        {
            return m_dynamic ? new DeleteAllDynamicDataSetsMessage() : new DeleteAllDataSetsMessage();
        }

        /// <inheritdoc/>
        protected override bool IsExpectedResponse(DataSetResponseMessage response)
        {
            return response is DeletedAllDataSetsMessage;
        }
    }
}
