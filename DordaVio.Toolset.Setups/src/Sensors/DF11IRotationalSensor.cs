using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// Represents a rotational sensor that uses the <see cref="DigitalInputConditioningMode.DF11I"/>
    /// for its velocity data.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    public sealed class DF11IRotationalSensor : RotationalSensor
    {
        /// <summary>
        /// The current version of persistence.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DF11IRotationalSensor"/> class.
        /// </summary>
        internal DF11IRotationalSensor( )
            : base( s_allowedConditioningModes )
        {
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The binary reader used to populate the element.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // This class has its own version number, read ahead of RotationalSensor's version, so
            // each level of the hierarchy versions its own data.
            int version = reader.ReadInt32( );

            // Only data written by a newer DF11I layout is refused here. The base class still
            // checks its own version separately.
            if ( version > s_currentVersion )
                throw new IOException( PersistenceVersionTooNew );

            // This class adds no fields, so the base data follows directly after its version.
            base.Deserialize( reader );
        }

        /// <summary>
        /// Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The binary writer used to persist the element.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // Written before the base data, matching the read order in Deserialize.
            writer.Write( s_currentVersion );

            base.Serialize( writer );
        }

        /// <summary>
        /// Only the DF11I conditioning mode is allowed, unlike the four modes of the base type.
        /// </summary>
        private static readonly IEnumerable<DigitalInputConditioningMode> s_allowedConditioningModes = new[] { DigitalInputConditioningMode.DF11I };
    }

    /// <summary>
    /// Defines a factory for <see cref="DF11IRotationalSensor" />.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    internal sealed class DF11IRotationalSensorFactory : SensorFactory<DF11IRotationalSensor>
    {
        /// <summary>
        /// Sensors of this type are registered under this fixed identifier, so changing it changes
        /// the key the type is registered with.
        /// </summary>
        private static readonly Guid s_sensorType = new Guid( "{F071E016-6DB8-482A-9A67-DA0BFEDEC0D2}" );

        /// <summary>
        /// Initializes a new instance of the <see cref="DF11IRotationalSensorFactory"/> class.
        /// </summary>
        private DF11IRotationalSensorFactory( )
        {
        }

        /// <summary>
        /// Registers this instance.
        /// </summary>
        public static void Register( )
        {
            // The constructor is private, so this method is the only way an instance of the
            // factory is created.
            Register( s_sensorType, new DF11IRotationalSensorFactory( ) );
        }

        /// <summary>
        /// When overridden in a derived class, creates an instance of the class.
        /// </summary>
        /// <returns>
        /// Created object.
        /// </returns>
        protected override Sensor Create( )
        {
            return new DF11IRotationalSensor( );
        }

        /// <summary>
        /// Gets the name of this sensor type.
        /// </summary>
        /// <value>The name.</value>
        protected override string Name
        {
            get { return SensorResources.DF11IRotationalSensorTypeName; }
        }
    }
}
