using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections.Specialized;
using DordaVio.Toolset.Setups.Comparison;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// A collection of streams
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
        Justification = "What we're defining here ISN'T a collection")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StreamsNode : PersistableSetupNode, IStreamsNode
    {
        /// <summary>
        /// Written after the base data on save and read back after it on load; files with a higher
        /// version are rejected by Deserialize.
        /// </summary>
        private const int s_currentVersion = 1;

        //We tell the serial stream (that actually knows how to create reader / writers) how
        // many bits per channel for protection purposes
        const int s_bitsPerChannel = 32;

        /// <summary>
        /// Constant with no reader in this class; changing it has no effect on the code shown here.
        /// </summary>
        private const int s_timeOutChannelRate = 10;
                
        /// <summary>
        /// Stores the streams that are in this node
        /// </summary>
        private static readonly SmartProperty<IOStreamCollection, StreamsNode> s_streams = CreateProperty<IOStreamCollection, StreamsNode>(node => node.Streams,
            new PersistedCollectionData<StreamsNode, IOStreamCollection, IOStream>());

        /// <summary>
        /// Hidden property, so it is stored with the node but does not appear among its visible
        /// properties; it marks the node as a CAN packet timeout provider.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionality, StreamsNode> s_canTimeoutProviderFunctionality =
            CreateHiddenProperty<CoreFunctionality, StreamsNode>(new SmartPropertyData<StreamsNode, CoreFunctionality>());

        private static readonly Guid s_nodeType = new Guid("{4861E753-4DC8-4411-B0BE-85FD61355A51}");

        /// <summary>
        /// Keyed by the factory's FactoryType; only the CAN decode stream type is ever added, and a
        /// second factory for the same key is ignored.
        /// </summary>
        private readonly Dictionary<Guid, TimeoutStatusChannelFactory> m_timeoutChannelFactories =
            new Dictionary<Guid, TimeoutStatusChannelFactory>();
        
        /// <summary>
        /// Initializes a new <see cref="StreamsNode"/> with the specified <paramref name="isFavorite"/>
        /// </summary>
        internal StreamsNode(bool isFavorite)
        {
            Visibility = SetupNodeVisibility.Locked;
            IsFavorite = isFavorite;

            IOStreamCollection streams = new IOStreamCollection();
            // The collection is stored before the handler is attached, so setting it up does not
            // fire UpdateCanTimeoutChannels.
            s_streams.SetValue(this,streams);
            streams.CollectionChanged += StreamCollection_CollectionChanged;

            // Set last, after the streams exist, so the node is complete before anyone queries its
            // functionality.
            s_canTimeoutProviderFunctionality.SetValue(this, new CoreFunctionality(CoreFunctionality.CanPacketTimeoutProvider));
        }

        /// <summary>
        /// Used to deserialize this node from a file
        /// </summary>
        /// <param name="reader">the reader to obtain the node from</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Its already checked.")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read after the base data, as Serialize writes it; both sides must
            // change together or files will not round-trip.
            base.Deserialize(reader);
            int version = reader.ReadInt32();

            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Version 1 and any lower value read the same layout; only values above
            // s_currentVersion fail.
            s_streams.Read(this, reader);
        }

        /// <summary>
        /// Serializes this <see cref="StreamsNode"/> to a file
        /// </summary>
        /// <param name="writer">the file to save this <see cref="StreamsNode"/> to</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Its already checked.")]
        protected override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            writer.Write(s_currentVersion);

            s_streams.Write(this, writer);
        }

        /// <summary>
        /// The collection of <see cref="IOStream"/>s for this <see cref="StreamsNode"/>.
        /// </summary>
        public IOStreamCollection Streams
        {
            get { return s_streams.GetValue(this); }
        }

        /// <summary>
        /// Ensures that our internal data structures are kept up to date as streams are removed or replaced
        /// </summary>
        private void StreamCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add and Reset are not handled, so adding streams or clearing the collection does not
            // refresh the timeout channels here.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        UpdateCanTimeoutChannels();
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null || e.NewItems != null)
                    {
                        UpdateCanTimeoutChannels();
                    }
                    break;
            }
        }

        internal void UpdateCanTimeoutChannels()
        {
            // Skipped during undo or redo because replaying the recorded undo entries already
            // restores the channels; refreshing again would record a new change during that
            // replay.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
            {
                TimeoutStatusChannelFactory fac;
                if (m_timeoutChannelFactories.TryGetValue(CanDecodeStreamFactory.StreamType, out fac))
                {
                    // Groups every change the factory makes into one undo step.
                    using (GetUndoToken(StreamsResources.UndoToken_UpdateCanTimeoutChannels))
                    {
                        // Only CAN streams that offer packet timeouts and have a port assigned get
                        // timeout channels; the factory receives the whole filtered set, not a
                        // change.
                        fac.Update(Streams.OfType<CanStream>().Where(stream=> stream.IsCanPacketTimeoutAvailable && stream.CanPort != null));
                    }
                }
            }
        }

        internal static Guid GetNodeType()
        {
            return s_nodeType;
        }

        /// <summary>
        /// Gets the node type for <see cref="StreamsNode"/>s
        /// </summary>
        protected override Guid NodeType
        {
            get { return s_nodeType; }
        }

        protected override string GetLocalizedName()
        {
            return StreamsResources.StreamsNodeName;
        }


        /// <summary>
        /// Sets the timeout add-in for this node. This is used by a stream to obtain
        /// timeout status and mark timeouts as available as timeout packets are recorded.
        /// </summary>
        /// <param name="factory">the timeout provider the node should use</param>
        public void SetTimeoutStatusChannelFactory(object factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // The factory is reached by reflection through a FactoryType property and an Update
            // method, so its assembly does not have to be referenced here.
            Type facType = factory.GetType();
            PropertyInfo pi = facType.GetProperty("FactoryType");
            // An object with no FactoryType property is ignored without any error.
            if (pi != null)
            {
                // Throws InvalidCastException if FactoryType is not a Guid.
                Guid factoryType = (Guid)pi.GetValue(factory);
                
                if (!m_timeoutChannelFactories.ContainsKey(factoryType))
                {
                    // mi is null when the factory has no public Update method; the wrapper
                    // receives it without a check.
                    MethodInfo mi = facType.GetMethod("Update");
                    if (factoryType == CanDecodeStreamFactory.StreamType)
                    {
                        m_timeoutChannelFactories.Add(factoryType, new CanTimeoutStatusChannelFactory(factory, mi));
                        // Run right away so streams that already exist get their channels without
                        // waiting for a collection change.
                        UpdateCanTimeoutChannels();
                    }
                }
            }
        }
        
        /// <summary>
        /// Generate the comparison renderer for this node.
        /// </summary>
        /// <returns>the comparison renderer for this node.</returns>
        protected override Renderer GenerateRenderer()
        {
            return new StreamsNodeRenderer(this, GenerateReportHash());
        }
    }
}
