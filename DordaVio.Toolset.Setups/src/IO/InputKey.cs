using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// Identifies a single input resource.
	/// </summary>
	/// <include file=".\IO\InputKey.cs.xml" path="docs/class[@name='InputKey']/category"/>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class InputKey : ResourceKey
	{
		/// <summary>
		/// Runs before the first use of InputKey, so its display name is registered before any
		/// lookup through ResourceKey.GetTypeDisplayName.
		/// </summary>
		static InputKey()
		{
			RegisterTypeDisplayName(typeof(InputKey), IOResources.InputTypeName);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InputKey"/> class.
		/// </summary>
		/// <param name="name">The name of the input this key identifies.</param>
		/// <include file=".\IO\InputKey.cs.xml" path="docs/class[@name='InputKey']/constructor[@name='ctor(System.String)']/*"/>
		public InputKey(string name) : base(name)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InputKey"/> class from the given <see cref="BinaryReader"/>.
		/// </summary>
		/// <param name="reader">The <see cref="BinaryReader"/> from which to deserialize.</param>
		/// <include file=".\IO\InputKey.cs.xml" path="docs/class[@name='InputKey']/constructor[@name='ctor(System.IO.BinaryReader)']/*"/>
		public InputKey(BinaryReader reader) : base(reader)
		{
		}
	}
}
