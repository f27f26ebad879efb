using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Collection of just the dynamically loaded nodes created in the dynamic loading node
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class DynamicSetupNodeCollection : FixedContentSetupElementCollection<SetupNode, DynamicLoadingNode, Guid>
	{
		/// <summary>
		/// Only instantiate this collection from within the Setups assembly
		/// </summary>
		internal DynamicSetupNodeCollection()
			: base( true )
		{
		}

		/// <summary>
		/// Add a node to the collection
		/// </summary>
		/// <param name="node">Node to be added</param>
		internal void AddNode( SetupNode node )
		{
			AddItem( node );
		}

		/// <summary>
		/// Should the item be persisted
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		protected override bool ShouldPersistItem( SetupNode data )
		{
			// Only nodes that can be persisted are saved; other dynamic nodes are rebuilt by
			// loading and are not written.
			return data is PersistableSetupNode;
		}

		/// <summary>
		/// Get the identifier for this node
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override Guid GetIdentifier( SetupNode item )
		{
			// Items are identified by node type, so two loaded nodes of the same type share one
			// identifier.
			return item.SetupNodeType;
		}

		/// <summary>
		/// Read the node identifier from a binary reader
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		protected override Guid ReadIdentifier( BinaryReader reader )
		{
			// Must read exactly what WriteIdentifier writes: one Guid.
			return reader.ReadGuid();
		}

		/// <summary>
		/// Write the node identifier to a binary writer
		/// </summary>
		/// <param name="id"></param>
		/// <param name="writer"></param>
		protected override void WriteIdentifier( Guid id, BinaryWriter writer )
		{
			writer.Write( id );
		}

		/// <summary>
		/// Gets the name of the element inside the collection
		/// </summary>
		/// <param name="item">Item to add the name for</param>
		/// <returns>The name to add</returns>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override string GetChildName( SetupNode item )
		{
			return item.Name;
		}
	}
}
