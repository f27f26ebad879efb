using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A factory used to create collections of <see cref="IObjectPairViewModel"/> objects.
    /// </summary>
    public interface IObjectPairViewModelFactory
    {
        /// <summary>
        /// Provides an enumerable collection of object pair view models from the specified parameters.
        /// </summary>
        /// <param name="setupComparisonViewModel">A setup comparison view model that the created <see cref="IObjectPairViewModel"/>s
        /// will belong to.</param>
        /// <param name="childrenPropertyName">The name of the property containing the children of the <paramref name="sourceObject"/>;
        /// otherwise null</param>
        /// <param name="sourceObject">An object containing the source object properties.</param>
        /// <param name="targetObject">An object containing the target object properties.</param>
        /// <returns>A collection of <see cref="IObjectPairViewModel"/> based on type of elements in the
        /// <paramref name="sourceObject"/> and <paramref name="targetObject"/></returns>
        IEnumerable<IObjectPairViewModel> Create(ISetupComparisonViewModel setupComparisonViewModel, string childrenPropertyName,
            JObject sourceObject, JObject targetObject);
    }
}
