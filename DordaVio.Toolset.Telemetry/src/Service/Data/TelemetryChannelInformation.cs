using System;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Toolset.DataSets;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents some information on a channel.
    /// </summary>
    [Serializable]
    internal sealed class TelemetryChannelInformation : MarshalByRefObject, IChannelInformation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryChannelInformation"/> class.
        /// </summary>
        /// <param name="info">The <see cref="ChannelInformation"/>.</param>
        /// <param name="isExplicitlySentDiagnostic">Indicates if this channel is an explicitly sent diagnostic channel.</param>
        internal TelemetryChannelInformation(ChannelInformation info, bool isExplicitlySentDiagnostic)
        {
            ChannelInformation = info;
            // A diagnostic channel that is sent explicitly is not flagged as diagnostic.
            IsDiagnostic = info.IsDiagnostic && !isExplicitlySentDiagnostic;
        }

        #region Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                return ChannelInformation.Name;
            }
        }

        /// <summary>
        /// Gets the quantity.
        /// </summary>
        /// <value>The quantity.</value>
        public Quantity Quantity
        {
            get
            {
                return ChannelInformation.Quantity;
            }
        }

        /// <summary>
        /// Gets the user unit.
        /// </summary>
        /// <value>The user unit.</value>
        public string UserUnit
        {
            get
            {
                return ChannelInformation.UserUnit;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this channel is a diagnostic channel.
        /// </summary>
        /// <value><c>true</c> if this channel is a diagnostic channel; otherwise, <c>false</c>.</value>
        /// <returns><see cref="IChannelInformation.IsDiagnostic"/></returns>
        public bool IsDiagnostic { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this channel is hidden.
        /// </summary>
        /// <value><c>true</c> if this channel is hidden; otherwise, <c>false</c>.</value>
        /// <returns><see cref="IChannelInformation.IsHidden"/></returns>
        public bool IsHidden
        {
            get
            {
                return ChannelInformation.IsHidden;
            }
        }

        /// <summary>
        /// Gets the information about the channel.
        /// </summary>
        /// <value>The information.</value>
        internal ChannelInformation ChannelInformation { get; private set; }

        #endregion

        #region IChannelInformation Methods

        public ILease GetLifetimeServiceAsILease()
        {
            return this.GetLifetimeService() as ILease;
        }

        #endregion IChannelInformation Methods
    }
}
