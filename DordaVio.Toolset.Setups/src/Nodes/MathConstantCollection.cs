using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

using DordaVio.Toolset.Setups.Constants;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Collection of math constants
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class MathConstantCollection : SetupElementCollection<MathConstant, MathNode>
	{
		/// <summary>
		/// Only instantiate this collection from within the Setups assembly
		/// </summary>
		internal MathConstantCollection( int maximumConstants )
			: base( true )
		{
			MaximumConstants = maximumConstants;
		}

		/// <summary>
		/// Types of math constants available
		/// </summary>
		public static IEnumerable<Guid> Types
		{
			get
			{
				return SetupElementFactory<MathConstant>.ElementTypeIdentifiers;
			}
		}

		/// <summary>
		/// Get the display name for the specified math constant
		/// </summary>
		/// <param name="constantType">Constant type</param>
		/// <returns>The constants display name</returns>
		public static string GetDisplayNameForType( Guid constantType )
		{
			return SetupElementFactory<MathConstant>.GetElementName( constantType );
		}

		/// <summary>
		/// Add a new constant
		/// </summary>
		/// <param name="name">Name of the constant</param>
		/// <param name="constantType">Type of the constant to create</param>
		/// <returns></returns>
		public MathConstant Add( string name, Guid constantType )
		{
			// Name is checked before read-only, the same order as in the math channel collection.
			if ( string.IsNullOrEmpty( name ) )
			{
				throw new ArgumentNullException( "name" );
			}

			MathConstant newConstant;
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			using ( UndoRedoToken undoRedoToken = GetUndoToken( string.Format( CultureInfo.InvariantCulture, NodeResources.AddMathConstantUndoToken, name ) ) )
			{
				// The new constant gets only a name; unlike math channels, no group is set.
				newConstant = SetupElementFactory<MathConstant>.Create( constantType );
				newConstant.Name = name;
				AddItem( newConstant );
			}

			return newConstant;
		}

		/// <summary>
		/// Import a math constant from a file
		/// </summary>
		/// <param name="reader">File containing math constant</param>
		public void Import( BinaryReader reader )
		{
			if ( reader == null )
			{
				throw new ArgumentNullException( "reader" );
			}
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			// The import is one undo step. Unlike the math channel import, the added constant is
			// not returned.
			using ( GetUndoToken( NodeResources.ImportMathConstantUndoToken ) )
			{
				AddItem( SetupElementFactory<MathConstant>.Import( reader ) );
			}
		}

		/// <summary>
		/// The maximum constants allowed
		/// </summary>
		public int MaximumConstants
		{
			// The limit is set at construction and never checked on add or import here.
			get;
			private set;
		}

		/// <summary>
		/// Get the name of the element inside the collection
		/// </summary>
		/// <param name="item">Item to add the name for</param>
		/// <returns>The name to add</returns>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override string GetChildName( MathConstant item )
		{
			return item.Name;
		}
	}
}
