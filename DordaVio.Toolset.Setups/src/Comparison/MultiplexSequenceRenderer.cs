/*
 * Builds the comparison view of one multiplex sequence. Once the base constructor has run, the
 * renderer gets a fixed name, an identifier built from the sequence's identifier values, and one
 * child renderer for each packet content. Each content is checked against a fixed series of
 * concrete types and wrapped in the renderer for that type. A multiplexed region child creates
 * sequence renderers for its own sequences, so nested regions are rendered recursively.
 * Encode-side analog voltage, digital level and push button group contents stop construction with
 * NotSupportedException, and so does any type not in the series.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A renderer for comparisons of multiplex sequences.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MultiplexSequenceRenderer : SetupElementRenderer
    {
        internal MultiplexSequenceRenderer( IMultiplexSequence sequence )
            : base( sequence )
        {
            // Population runs inside the constructor, so the renderer is complete once built; if
            // Populate throws, no renderer is returned.
            Populate( sequence );
        }

        /// <summary>
        /// Populates this object.
        /// </summary>
        /// <param name="sequence">
        /// The source of data.
        /// </param>
        [SuppressMessage( "Microsoft.Performance", "CA1800:DoNotCastUnnecessarily" )]
        [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling" )]
        private void Populate( IMultiplexSequence sequence )
        {
            Name = ComparisonResources.MultiplexSequence;

            // Values are joined in sequence order with a comma and a space. For identifiers 1 and
            // 3 the result is "1, 3", and the identifier becomes the State resource text, a space
            // and "1, 3". With no identifiers, the list part is empty.
            var stateString = string.Join( ", ", from i in sequence.Identifiers select i.Value );
            Identifier = string.Format( CultureInfo.CurrentCulture, "{0} {1}", ComparisonResources.State, stateString );

            // Children are added in the order the sequence lists its contents.
            foreach( PacketContent content in sequence.Contents )
            {
                // The type tests run top to bottom and the first match wins, so a content that
                // passes more than one test gets the earlier renderer.
                if( content is DecodeChannelContent )
                {
                    Children.Add( new DecodeChannelContentRenderer( (DecodeChannelContent)content ) );
                }
                else if( content is EncodeChannelContent )
                {
                    Children.Add( new EncodeChannelContentRenderer( (EncodeChannelContent)content ) );
                }
                else if( content is DecodeBitFieldChannelContent )
                {
                    Children.Add( new DecodeBitFieldChannelContentRenderer( (DecodeBitFieldChannelContent)content ) );
                }
                else if( content is EncodeBitFieldChannelContent )
                {
                    Children.Add( new EncodeBitFieldChannelContentRenderer( (EncodeBitFieldChannelContent)content ) );
                }
                else if( content is DecodeAnalogVoltageInputContent )
                {
                    Children.Add( new DecodeAnalogVoltageInputContentRenderer( (DecodeAnalogVoltageInputContent)content ) );
                }
                else if( content is EncodeAnalogVoltageInputContent )
                {
                    // No renderer is built for this encode-side content, so meeting one ends the
                    // whole construction with NotSupportedException.
                    throw new NotSupportedException();
                }
                else if( content is DecodeDigitalLevelInputContent )
                {
                    Children.Add( new DecodeDigitalLevelInputContentRenderer( (DecodeDigitalLevelInputContent)content ) );
                }
                else if( content is EncodeDigitalLevelInputContent )
                {
                    throw new NotSupportedException();
                }
                else if( content is DecodePushButtonGroupContent )
                {
                    Children.Add( new DecodePushButtonGroupContentRenderer( (DecodePushButtonGroupContent)content ) );
                }
                else if( content is EncodePushButtonGroupContent )
                {
                    throw new NotSupportedException();
                }
                else if( content is MultiplexIdentifierContent )
                {
                    Children.Add( new MultiplexIdentifierContentRenderer( (MultiplexIdentifierContent)content ) );
                }
                else if( content is MultiplexedRegionContent )
                {
                    // The region renderer creates a MultiplexSequenceRenderer for each of its
                    // sequences, which makes this the recursive step.
                    Children.Add( new MultiplexedRegionContentRenderer( (MultiplexedRegionContent)content ) );
                }
                else
                {
                    // A content type that none of the tests above match also ends construction.
                    throw new NotSupportedException();
                }
            }
        }
    }
}
