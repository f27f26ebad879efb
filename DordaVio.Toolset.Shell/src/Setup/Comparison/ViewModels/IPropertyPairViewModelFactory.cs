using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A class used to create collections of <see cref="IPropertyPairViewModel"/>s.
    /// </summary>
    public interface IPropertyPairViewModelFactory
    {
        /// <summary>
        /// Creates an enumerable collection of <see cref="IPropertyPairViewModel"/> based on the elements in the
        /// specified <see cref="JObject"/> objects.
        /// </summary>
        /// <param name="sourceObject">The source object to compare properties to.</param>
        /// <param name="targetObject">The target object to be compared.</param>
        /// <returns>An enumerable collection of <see cref="IPropertyPairViewModel"/>.</returns>
        IEnumerable<IPropertyPairViewModel> Create(JObject sourceObject, JObject targetObject);
    }
}
