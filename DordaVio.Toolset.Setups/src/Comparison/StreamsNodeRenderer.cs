/*
 * Renders a streams node by turning each stream, in the node's order, into a CAN or a serial
 * stream renderer. When the base reports the node as locked, no children are built.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Nodes;
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of streams nodes.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class StreamsNodeRenderer : SetupNodeRenderer
    {
        internal StreamsNodeRenderer( IStreamsNode node, String hash )
            : base( node, hash )
        {
            // For a locked node, only what the base constructor set is shown.
            if( !IsLocked )
            {
                Populate( node );
            }
        }

        private void Populate( IStreamsNode node )
        {
            foreach( IOStream stream in node.Streams )
            {
                // CAN is tried before serial, so a stream that is both gets the CAN renderer.
                var canStream = stream as CanStream;
                if( canStream != null )
                {
                    Children.Add( new CanStreamRenderer( canStream ) );
                }
                else
                {
                    var serialStream = stream as SerialStream;
                    if( serialStream != null )
                    {
                        Children.Add( new SerialStreamRenderer( serialStream ) );
                    }
                    else
                    {
                        // Any other stream type stops construction with NotSupportedException.
                        // Children added before that point are lost along with the renderer.
                        throw new NotSupportedException();
                    }
                }
            }
        }
    }
}
