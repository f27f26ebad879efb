using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Channel that represents a LED system status condition channel.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    internal sealed class LedSystemStatusConditionChannel : LedConditionChannel
    {
        /// <summary>
        /// A hidden property, so the setup records that this channel needs its system status
        /// without showing it.
        /// </summary>
        private static readonly SmartProperty<SystemStatusRequirement, LedSystemStatusConditionChannel> s_inputRequirement =
            CreateHiddenProperty<SystemStatusRequirement, LedSystemStatusConditionChannel>( new SmartPropertyData<LedSystemStatusConditionChannel, SystemStatusRequirement>() );

        /// <summary>
        /// Initializes a new instance of the <see cref="LedSystemStatusConditionChannel"/> class.
        /// </summary>
        /// <param name="node">LED configuration node on which to create the channel</param>
        /// <param name="systemStatus">System status that defines the variable value</param>
        /// <param name="test">Test to perform on the variable value</param>
        /// <param name="state">State of the system status variable against which the channel should test</param>
        /// <param name="name">Name of the channel</param>
        internal LedSystemStatusConditionChannel( LedConfigurationNode node, string name, SystemStatusKey systemStatus, ConditionTest test, string state )
            : base( node, name )
        {
            SystemStatus = systemStatus;
            Test = test;
            State = state;

            // The requirement uses the same key and state as the properties above, which have
            // private setters, so the two always agree.
            s_inputRequirement.SetValue( this, new SystemStatusRequirement( KeyValidation.None, FixedRequirements.None )
                {
                    Key = systemStatus,
                    State = state
                } );
        }

        /// <summary>
        /// Reads all of the properties of the current object except its children from the reader.
        /// </summary>
        /// <param name="reader">Reader from which to read this object</param>
        /// <exception cref="NotSupportedException">This object cannot be persisted to a binary file</exception>
        protected override void Deserialize( BinaryReader reader )
        {
            // This channel is never read from or written to a binary file; both directions throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the object to the specified BinaryWriter.
        /// </summary>
        /// <param name="writer">BinaryWriter to write the object to</param>
        /// <exception cref="NotSupportedException">This object cannot be persisted to a binary file</exception>
        protected override void Serialize( BinaryWriter writer )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the system status that defines the variable on which to test.
        /// </summary>
        internal SystemStatusKey SystemStatus { get; private set; }

        /// <summary>
        /// Gets the test type to perform on the LED result.
        /// </summary>
        internal ConditionTest Test { get; private set; }

        /// <summary>
        /// Gets the system status state to test
        /// </summary>
        internal string State { get; private set; }

        /// <summary>
        /// Obtains the MathNode evaluation tree used at runtime to evaluate the value of the channel
        /// </summary>
        /// <returns>Evaluation tree</returns>
        [SuppressMessage( "Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller disposes of whole tree" )]
        public override MathNode GetEvaluationTree()
        {
            // The mask and the state values for the system status come from the compilation cache,
            // not from this object.
            var cache = Setup.GetCompilationCache<SystemStatusInformationCache, SystemStatusKey>();
            var info = cache[SystemStatus];
            var channel = Setup.ResolveResource<Channel>( info.Channel );
            
            var resource = new ChannelNode()
                {
                    Name = info.Channel.Name,
                    DataType = channel.DataType.AsTypeCode()
                };

            // The status channel is masked, then compared with the state value. For example, with
            // mask 0x0C, a state value of 0x04 and an equality test, a raw value of 0x05 gives
            // 0x04 and the condition is true.
            var intermediate = new BinaryNode( resource, new ConstNode( info.Mask ), MathOperator.BitwiseAnd );
            var state = new ConstNode( info[State] );
            return new BinaryNode( intermediate, state, Test.ToMathOperator() );
        }
    }
}
