using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Attribute used to pass information between a dynamically loaded assembly and the
	/// main template editor
	/// </summary>
	[AttributeUsage( AttributeTargets.Assembly )]
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class DynamicallyLoadableDeviceModuleAttribute : Attribute
	{
		/// <summary>
		/// Create a new attribute
		/// </summary>
		/// <param name="typeName">Type name to load</param>
		public DynamicallyLoadableDeviceModuleAttribute( string typeName )
		{
			// The name is resolved against the assembly that carries this attribute, so it must be
			// the full type name within that assembly.
			TypeName = typeName;
		}

		/// <summary>
		/// Get the type name
		/// </summary>
		public string TypeName
		{
			get;
			private set;
		}
	}
}
