namespace DordaVio.Toolset.Setups.Constants
{
    using DordaVio.Toolset.Setups;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A base class representing a constant.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class Constant : Resource
    {
        /// <summary>
        /// The property for the value.
        /// </summary>
        private static readonly SmartProperty<Value, Constant> s_value =
            SetupElement.CreateProperty<Value, Constant>( c => c.Value, new SetupElementData<Constant, Value>() );

        /// <summary>
        /// Written first in every stream; raise it when the stored layout changes, and keep reading
        /// older versions.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the Constant class.
        /// </summary>
        /// <param name="name">
        /// The name of the constant.
        /// </param>
        protected Constant( String name )
            : base( name )
        {
        }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        public Quantity Quantity
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public Value Value
        {
            get
            {
                // The value lives in the smart property, not in a field, so it is read and written
                // through the shared property.
                return s_value.GetValue( this );
            }
            protected set
            {
                s_value.SetValue( this, value );
            }
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        public override String TypeName
        {
            get
            {
                return ConstantsResources.ConstantTypeName;
            }
        }

        /// <summary>
        /// Deserializes the state of this instance from binary.
        /// </summary>
        /// <param name="reader">
        /// The reader to read information from.
        /// </param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // The version number comes before the base data, matching the order used in Serialize.
            var persistenceVersion = reader.ReadInt32();
            // Older or equal versions are accepted; a newer stream is rejected before anything
            // else is read.
            if( persistenceVersion > s_currentVersion )
            {
                throw new IOException( PersistenceVersionTooNew );
            }
            
            // The base state must be read before the value, in the same order Serialize writes
            // them.
            base.Deserialize( reader );

            s_value.Read( this, reader );
        }

        /// <summary>
        /// Serializes the state of the current instance to binary.
        /// </summary>
        /// <param name="writer"> 
        /// The writer to write to. 
        /// </param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // Write order is version, base state, then value; Deserialize depends on exactly this
            // order.
            writer.Write( s_currentVersion );
            
            base.Serialize( writer );

            s_value.Write( this, writer );
        }

        /// <summary>
        /// Creates a resource key for this resource.
        /// </summary>
        /// <returns>
        /// A newly created resource key.
        /// </returns>
        protected override ResourceKey CreateResourceKey()
        {
            // The key is built only from the name, so two constants with the same name get equal
            // keys.
            return new ConstantKey( Name );
        }

        /// <summary>
        /// Gets the type of the resource key.
        /// </summary>
        protected override Type ResourceKeyType
        {
            get
            {
                return typeof( ConstantKey );
            }
        }

        /// <summary>
        /// Gets a value indicating whether this constant is protected.
        /// </summary>
        /// <remarks>
        /// Constants cannot be protected
        /// </remarks>
        public sealed override bool IsProtected
        {
            get
            {
                // Sealed so no derived constant can report itself as protected, which keeps
                // constants out of protected-content hashing.
                return false;
            }
        }
    }
}
