namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    #region Using Directives

    using DordaVio.Toolset.Setups.SerialPorts;
    using DordaVio.Toolset.Setups.Streams;
    using System;

    #endregion Using Directives

    /// <summary>
    /// Represents a serial stream that is part of a <see cref="Setups.Setup"/> instance.
    /// This class provides strongly typed binding support to port settings.
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.Setups.Streams.SerialStream"/>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SerialStreamViewModel : IOStreamViewModel
    {
        #region Fields

        private readonly SerialStream m_serialStream;

        #endregion Fields

        #region .ctor


        internal SerialStreamViewModel(StreamsRootViewModel streamsViewModel, SerialStream stream)
            : base(streamsViewModel, stream)
        {
            // The base constructor has already received the stream, so this check guards only this
            // class's own use of it.
            if (stream == null)
                throw new ArgumentNullException("stream");

            m_serialStream = stream;
            // Forwards port changes from the model so bound views refresh; the handler is removed
            // in Dispose to stop the stream keeping this instance alive.
            m_serialStream.SerialPortChanged += m_serialStream_SerialPortChanged;

            // A decoding stream may only bind to transmit-only ports and every other direction to
            // receive-only ports; the filter is fixed here and never re-evaluated if the direction
            // changes later.
            if (m_serialStream.Direction == IOStreamDirection.Decode)
                PortFilter = new ResourceFilter<SerialPort>(serialPort => serialPort.Direction == SerialPortDataDirection.Transmit);
            else
                PortFilter = new ResourceFilter<SerialPort>(serialPort => serialPort.Direction == SerialPortDataDirection.Receive);

            // Validation errors raised on the wrapped stream's SerialPort are surfaced on this
            // view model's Port property, so bindings to Port show them.
            MapPropertyErrors(() => Port, () => m_serialStream.SerialPort);
        }

        #endregion .ctor

        #region PropertyChanged Event Handlers

        /// <summary>
        /// Called by the encapsulated stream when its serial port has changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void m_serialStream_SerialPortChanged(object sender, EventArgs e)
        {
            OnPortChanged(EventArgs.Empty);
        }

        #endregion PropertyChanged Event Handlers

        #region Overrides

        /// <summary>
        /// Detaches this instance from the encapsulated serial stream and releases its property error mapping.
        /// </summary>
        /// <param name="disposing"><see langword="true" /> if <see cref="IDisposable.Dispose" /> has been called; otherwise, <see langword="false" />.</param>
        protected override void Dispose(bool disposing)
        {
            // The null test covers disposal of a partly constructed instance.
            if (disposing && m_serialStream != null)
            {
                m_serialStream.SerialPortChanged -= m_serialStream_SerialPortChanged;
                // Must mirror the mapping made in the constructor, with the same expressions, or
                // the mapping stays registered on the stream.
                RemovePropertyErrorsMapping(() => Port, () => m_serialStream.SerialPort, Stream);
            }

            // Called last so the base still holds its stream while the mapping above is removed.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the type of the port that can be connected.
        /// </summary>
        /// <value>The type of the port that can be connected.</value>
        public override Type PortType
        {
            get { return typeof(SerialPortKey); }
        }

        /// <summary>
        /// Gets or sets the port that should be connected to this stream.
        /// </summary>
        /// <value>The port that should be connected to this stream.</value>
        public override ResourceKey Port
        {
            get { return m_serialStream.SerialPort; }
            // The cast throws InvalidCastException for any key that is not a SerialPortKey; a null
            // value passes through unchanged.
            set { m_serialStream.SerialPort = (SerialPortKey)value; }
        }

        /// <summary>
        /// Gets a value indicating 
        /// whether this instance is capable of specifying specific port timeout settings.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if this instance supports sub stream specific timeouts; otherwise, <see langword="false"/>.
        /// </value>
        public override bool SupportsSubStreamSpecificTimeouts
        {
            // Serial streams always share one timeout setting and never offer per-sub-stream
            // values.
            get { return false; }
        }

        #endregion Overrides
    }
}
