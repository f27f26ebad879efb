using System;

namespace DordaVio.Toolset.Setups.Leds
{
	/// <summary>
	/// Provides instances of LedConfigurations
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class LedConfigurationFactory : SetupElementFactory<LedConfiguration>
	{
		/// <summary>
		/// Category that this factory handles.
		/// </summary>
		private readonly Guid m_category;

		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfigurationFactory"/> class.
		/// </summary>
		/// <param name="category">The category.</param>
		protected LedConfigurationFactory(Guid category)
		{
			m_category = category;
		}

		/// <summary>
		/// Determines whether this factory can create an instance of <see cref="LedConfiguration"/>.
		/// </summary>
		/// <param name="type">The type to be tested.</param>
		/// <returns><see langword="true"/> if this factory can create an instance of type <paramref name="type"/>; otherwise, <see langword="false"/>.</returns>
		protected sealed override bool CanCreate(Type type)
		{
			// Only the exact LedConfiguration type is accepted; derived types are not.
			return type == typeof(LedConfiguration);
		}

		/// <summary>
		/// Determines whether the given setup element was created by this factory.
		/// </summary>
		/// <param name="element">The element.</param>
		/// <returns><see langword="true"/> if this factory was used to create this element; otherwise, <see langword="false"/>.</returns>
		protected override bool IsElementFromFactory(LedConfiguration element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			// Ownership is decided by cluster category alone. A configuration with no resolved
			// cluster reports Guid.Empty, so it matches only a factory built with Guid.Empty.
			return element.ClusterCategory == m_category;
		}
	}
}
