/*
 * Pairs a source and a target JSON object as a child entry, handing the key "Children" and both
 * factories to ObjectPairViewModel, and takes its display name from a separate name token
 * converted by JTokenValueHelper.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    [DebuggerDisplay("ChildPairViewModel = {DisplayName}")]
    public class ChildPairViewModel : ObjectPairViewModel
    {
        private const string s_children = "Children";

        public ChildPairViewModel(
            ISetupComparisonViewModel parent,
            JObject sourceObject,
            JObject targetObject,
            JToken name,
            IObjectPairViewModelFactory objectPairFactory,
            IPropertyPairViewModelFactory propertyPairFactory)
            : base(parent, sourceObject, targetObject, objectPairFactory, s_children, propertyPairFactory)
        {
            if (name != null)
            {
                // The as-cast leaves DisplayName null when the converted value is not a string,
                // the same result as passing no name token.
                DisplayName = JTokenValueHelper.ConvertToValue(name) as string;
                return;
            }

            DisplayName = null;
        }
    }
}
