using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Node used to control dynamic loading of node types from other assemblies
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public class DynamicLoadingNode : SetupNode
	{
		#region Fields
		private static readonly Guid s_nodeType = new Guid( "{D6BDED13-B86B-4378-AB59-EF6F7BE26301}" );
		private static readonly SmartProperty<DynamicSetupNodeCollection, DynamicLoadingNode> s_setupNodes = CreateHiddenProperty<DynamicSetupNodeCollection, DynamicLoadingNode>( new SmartCollectionPropertyData<DynamicLoadingNode, DynamicSetupNodeCollection, SetupNode>() );
		#endregion

		#region Public Construction
		/// <summary>
		/// Create a new node
		/// </summary>
		public DynamicLoadingNode()
		{
			// Every assembly carrying the attribute adds one node; the collection is attached
			// before loading so nodes are added to the node's own collection.
			IEnumerable<AssemblyCustomAttributeInfo> customAttributes = MetadataContext.Current.GetAssemblyAttributes( typeof( DynamicallyLoadableDeviceModuleAttribute ) );

			DynamicSetupNodeCollection setupNodes = new DynamicSetupNodeCollection();
			s_setupNodes.SetValue( this, setupNodes );

			foreach ( AssemblyCustomAttributeInfo attribInfo in customAttributes )
			{
				DynamicallyLoadableDeviceModuleAttribute assAttrib = ( DynamicallyLoadableDeviceModuleAttribute )attribInfo.Attribute;
				Type type = attribInfo.Assembly.GetType( assAttrib.TypeName );
				// A type that cannot be found or does not derive from DeviceModule gives null here
				// and fails with a message naming the type and assembly. Any failure stops the
				// whole constructor, so no partial set of nodes is kept.
				DeviceModule module = Activator.CreateInstance( type ) as DeviceModule;
				if ( module == null )
				{
					string message = string.Format( CultureInfo.CurrentCulture, "Module '{0}' referenced by {1} in assembly '{2}' could not be instantiated.", assAttrib.TypeName, typeof( DynamicallyLoadableDeviceModuleAttribute ).Name, attribInfo.Assembly.GetName().Name );
					throw new InvalidOperationException( message );
				}

				SetupNode node = module.Create();
				// A module returning no node is also treated as a hard failure.
				if ( node == null )
				{
					string message = string.Format( CultureInfo.CurrentCulture, "Creation of node '{0}' in assembly '{1}' failed.", assAttrib.TypeName, attribInfo.Assembly.GetName().Name );
					throw new InvalidOperationException( message );
				}

				setupNodes.AddNode( node );
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets a string separating the node instance from the node type
		/// </summary>
		public override string InstanceSeparator
		{
			get
			{
				return SetupNode.NodeSeparator;
			}
		}

		/// <summary>
		/// Gets a string separating the setup node from its child item
		/// </summary>
		public override string ChildInstanceSeparator
		{
			get
			{
				return SetupNode.ItemSeparator;
			}
		}

		#endregion Public Properties

		/// <summary>
		/// Get the localized node name
		/// </summary>
		/// <returns></returns>
		protected override string GetLocalizedName()
		{
			// The type name is used in place of a localized resource name.
			return GetType().Name;
		}

		/// <summary>
		/// Unique identifier for this node
		/// </summary>
		protected override Guid NodeType
		{
			get
			{
				return s_nodeType;
			}
		}
	}
}
