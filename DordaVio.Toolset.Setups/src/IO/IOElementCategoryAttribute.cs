using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// Identifies the IO element category of a class.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1019:DefineAccessorsForAttributeArguments")]
	[AttributeUsage(AttributeTargets.Class,
		AllowMultiple = false, Inherited = true)]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class IOElementCategoryAttribute : System.Attribute
	{
		private readonly Guid m_category;

		/// <summary>
		/// Initializes a new instance of the <see cref="IOElementCategoryAttribute"/> class.
		/// </summary>
		/// <param name="category">The string value of a Guid that identifies the IO Element Category.</param>
		public IOElementCategoryAttribute(string category)
		{
			// Parsing happens when the attribute is instantiated through reflection, not at
			// compile time. A malformed string raises FormatException and null raises
			// ArgumentNullException, both at the point where the attribute is read.
			m_category = new Guid(category);
		}

		/// <summary>
		/// The IO Element Category identified by this attribute.
		/// </summary>
		public Guid Category
		{
			get { return m_category; }
		}
	}
}
