using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
	/// A part of the comparison report of a setup: the values of one element, and the parts of its children. Reports of
	/// two setups are compared part by part, matched by <see cref="Identifier"/> (or <see cref="Name"/>).
	/// </summary>
	public abstract class Renderer
	{
		protected Renderer()
		{
			Children = new Collection<Renderer>();
		}

		/// <summary>Gets or sets the text that identifies the part among its siblings.</summary>
		public string Identifier { get; protected set; }

		/// <summary>Gets or sets the name shown for the part.</summary>
		public string Name { get; protected set; }

		/// <summary>Gets or sets the URI of the element the part shows.</summary>
		public string Uri { get; protected set; }

		/// <summary>Gets or sets a value indicating whether the element is locked (its content is then compared by hash only).</summary>
		public bool IsLocked { get; protected set; }

		/// <summary>Gets or sets the hash standing for content that is not shown (e.g. of a locked node), when there is such content.</summary>
		public string Hash { get; protected set; }

		/// <summary>Gets the parts of the children.</summary>
		public Collection<Renderer> Children { get; private set; }
	}
}
