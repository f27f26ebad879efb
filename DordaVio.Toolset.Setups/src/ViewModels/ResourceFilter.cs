using System;
using System.Linq;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Provides a mechanism for filtering out setup content
    /// based on resource availability.
    /// </summary>
    public abstract class ResourceFilter
    {
        /// <summary>
        /// Gets a value indicating whether content matching the specified <see cref="Setup"/>
        /// and <see cref="ResourceKey"/> should be displayed.
        /// </summary>
        /// <param name="setup">
        /// A <see cref="Setup"/> item under consideration.
        /// </param>
        /// <param name="key">
        /// A <see cref="ResourceKey"/> instance used as a lookup for a resource.
        /// </param>
        /// <returns>
        /// <c>True</c> if the content matching the specified <see cref="ResourceKey"/>
        /// within the specified <see cref="Setup"/> should be shown and <c>false</c>
        /// if the content should be hidden.
        /// </returns>
        protected abstract bool ShouldShowResource(Setup setup, ResourceKey key);

        /// <summary>
        /// Gets a value indicating whether content matching the specified <see cref="Setup"/>
        /// and <see cref="ResourceKey"/> should be displayed.
        /// </summary>
        /// <param name="setup">
        /// A <see cref="Setup"/> item under consideration.
        /// </param>
        /// <param name="key">
        /// A <see cref="ResourceKey"/> instance used as a lookup for a resource.
        /// </param>
        /// <returns>
        /// <c>True</c> if the content matching the specified <see cref="ResourceKey"/>
        /// within the specified <see cref="Setup"/> should be shown and <c>false</c>
        /// if the content should be hidden.
        /// </returns>
        public bool PassesFilter(Setup setup, ResourceKey key)
        {
            // The public entry only forwards, keeping subclasses from being called directly.
            return ShouldShowResource(setup, key);
        }
    }

    /// <summary>
    /// Provides a mechanism for filtering out setup content
    /// based on resource availability.
    /// </summary>
    public sealed class ResourceFilter<TResource> : ResourceFilter where TResource : Resource
    {
        /// <summary>
        /// The predicate sees only resources already narrowed to TResource by key and type.
        /// </summary>
        private readonly Predicate<TResource> m_showResource;

        /// <summary>
        /// Instantiates a an instance of the <see cref="ResourceFilter{TResource}"/>
        /// type using the specified show resource predicate.
        /// </summary>
        /// <param name="showResource">A <see cref="Predicate{T}"/> that indicates if a resource should be shown.</param>
        public ResourceFilter(Predicate<TResource> showResource)
        {
            if (showResource == null)
                throw new ArgumentNullException("showResource");
            m_showResource = showResource;
        }

        /// <summary>
        /// Gets a value indicating whether content matching the specified <see cref="Setup"/>
        /// and <see cref="ResourceKey"/> should be displayed.
        /// </summary>
        /// <param name="setup">
        /// A <see cref="Setup"/> item under consideration.
        /// </param>
        /// <param name="key">
        /// A <see cref="ResourceKey"/> instance used as a lookup for a resource.
        /// </param>
        /// <returns>
        /// <c>True</c> if the content matching the specified <see cref="ResourceKey"/>
        /// within the specified <see cref="Setup"/> should be shown and <c>false</c>
        /// if the content should be hidden.
        /// </returns>
        protected override bool ShouldShowResource(Setup setup, ResourceKey key)
        {
            // A null key is passed on to the setup unchanged; only the setup itself is checked.
            if (setup == null)
                throw new ArgumentNullException("setup");
            // Content is shown when at least one matching resource of type TResource satisfies the
            // predicate; with no matches, or none of that type, it is hidden.
            return setup.GetAllResourcesMatchingKey(key).OfType<TResource>().Any(resourceAsType =>
            {
                return m_showResource(resourceAsType);
            });
        }
    }
}
