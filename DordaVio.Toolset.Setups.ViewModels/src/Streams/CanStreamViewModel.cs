using System;
using System.ComponentModel;
using System.Linq;
using DordaVio.Toolset.Setups.CanPorts;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// The view model of a CAN stream: its port and its packets, one of which may be open for editing.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core"), DefaultView(typeof(CanPacketsView))]
    public class CanStreamViewModel : IOStreamViewModel
    {
        private static readonly PropertyChangedEventArgs s_canDescriptionsVisibleChangedArgs = new PropertyChangedEventArgs(nameof(CanDescriptionsVisible));
        private static readonly PropertyChangedEventArgs s_selectedPacketChangedArgs = new PropertyChangedEventArgs(nameof(SelectedPacket));

        private readonly CanStream m_canStream;
        private bool m_canDescriptionsVisible;
        private CanPacketViewModel m_selectedPacket;

        internal CanStreamViewModel(StreamsRootViewModel streamsViewModel, CanStream stream, ISetupNavigator navigator)
            : base(streamsViewModel, stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            m_canStream = stream;
            Navigator = navigator;
            m_canStream.CanPortChanged += m_canStream_CanPortChanged;

            // A decoding stream reads from the bus, so it needs a port that receives; an encoding one a port that transmits.
            var direction = stream.Direction == IOStreamDirection.Decode ? CanPortDataDirections.Receive : CanPortDataDirections.Transmit;
            PortFilter = new ResourceFilter<CanPort>(port => (port.Directions & direction) == direction);

            Packets = new CollectionViewModel<CanStream, CanPacket, CanPacketViewModel>(
                stream, stream.Packets, (s, packet) => new CanPacketViewModel(this, packet), viewModel => viewModel.Packet);

            MapPropertyErrors(() => Port, () => m_canStream.CanPort);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_canStream != null)
            {
                m_canStream.CanPortChanged -= m_canStream_CanPortChanged;
                RemovePropertyErrorsMapping(() => Port, () => m_canStream.CanPort, Stream);
                Packets.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the navigator the stream's pages are shown through.
        /// </summary>
        public ISetupNavigator Navigator { get; private set; }

        /// <summary>
        /// Gets the packets of the stream.
        /// </summary>
        public CollectionViewModel<CanStream, CanPacket, CanPacketViewModel> Packets { get; private set; }

        /// <summary>
        /// Gets the packet open for editing, if any.
        /// </summary>
        public CanPacketViewModel SelectedPacket
        {
            get { return m_selectedPacket; }
            private set { Set(s_selectedPacketChangedArgs, ref m_selectedPacket, value); }
        }

        /// <summary>
        /// Gets or sets whether the CAN descriptions are shown in place of the packet editors.
        /// </summary>
        public bool CanDescriptionsVisible
        {
            get { return m_canDescriptionsVisible; }
            set { Set(s_canDescriptionsVisibleChangedArgs, ref m_canDescriptionsVisible, value); }
        }

        public override Type PortType
        {
            get { return typeof(CanPortKey); }
        }

        public override ResourceKey Port
        {
            get { return m_canStream.CanPort; }
            set { m_canStream.CanPort = (CanPortKey)value; }
        }

        public override bool SupportsSubStreamSpecificTimeouts
        {
            get { return m_canStream.IsCanPacketTimeoutAvailable; }
        }

        /// <summary>
        /// Opens the packet for editing, with the content (and the element within it) made current.
        /// </summary>
        public override void Show(Packet packet, PacketContent packetContent, SetupElement element)
        {
            var packetViewModel = Packets.Items.FirstOrDefault(vm => vm.Packet == packet);
            Packets.SelectedItems.Clear();
            if (packetViewModel != null)
            {
                Packets.SelectedItems.Add(packetViewModel);
                if (packetContent != null)
                {
                    packetViewModel.Show(packetContent, element);
                }
            }

            SelectedPacket = packetViewModel;
        }

        private void m_canStream_CanPortChanged(object sender, EventArgs e)
        {
            OnPortChanged(EventArgs.Empty);
        }
    }
}
