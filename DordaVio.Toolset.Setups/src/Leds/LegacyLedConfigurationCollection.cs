using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Collection of <see cref="LedConfiguration"/> objects
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    internal sealed class LegacyLedConfigurationCollection : FixedContentSetupElementCollection<LedConfiguration, LedConfigurationNode, string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyLedConfigurationCollection"/> class.
        /// </summary>
        internal LegacyLedConfigurationCollection()
            : base( true )
        {
        }

        /// <summary>
        /// Populates the collection with the contents of the file.
        /// </summary>
        /// <param name="reader">Reader from which to load the collection</param>
        internal void Load( BinaryReader reader )
        {
            // Called before anything is read.
            PrepareForLoad();

            // The file gives the item count as an Int32. A count of zero or less reads no items.
            var count = reader.ReadInt32();
            var configurations = new List<LedConfiguration>();
            for( int i = 0; i < count; i++ )
            {
                // A null item aborts the whole load with NotSupportedException before any
                // configuration is added.
                var newItem = ReadItem( reader );
                if( newItem != null )
                {
                    configurations.Add( newItem );
                }
                else
                {
                   throw new NotSupportedException(); 
                }
            }

            // Items are added together only after all of them have been read.
            AddLoadedItems( configurations );
        }

        internal void AddConfiguration(LedConfiguration configuration)
        {
            AddItem(configuration);
        }

        /// <summary>
        /// Retrieves the name of the item.
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>Name of the item</returns>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization" )]
        protected override string GetIdentifier( LedConfiguration item )
        {
            // The configuration name is the identifier written to files, so a rename changes what
            // WriteIdentifier stores.
            return item.Name;
        }

        /// <summary>
        /// Reads an LED configuration identifier from a binary reader.
        /// </summary>
        /// <param name="reader">Binary reader</param>
        /// <returns>Configuration name read from the reader</returns>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization" )]
        protected override string ReadIdentifier( BinaryReader reader )
        {
            // Must match WriteIdentifier: a length-prefixed string from
            // BinaryWriter.Write(string).
            return reader.ReadString();
        }

        /// <summary>
        /// Writes an identifier for an LED configuration to a binary writer.
        /// </summary>
        /// <param name="id">Configuration name</param>
        /// <param name="writer">Binary writer</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This method will be called a lot during serialization" )]
        protected override void WriteIdentifier( string id, BinaryWriter writer )
        {
            writer.Write( id );
        }

        /// <summary>
        /// Gets the name of the specified item.
        /// </summary>
        /// <param name="item">LED configuration</param>
        /// <returns>Name of the specified item</returns>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override string GetChildName( LedConfiguration item )
        {
            return item.Name;
        }
    }
}
