/*
 * Pairs two setup node JSON objects, handing the key "Children" to ObjectPairViewModel, and builds
 * a display name from the source and target values of the Name pair that the base exposes. The
 * constructor refuses a node without that pair and marks the instance as a setup node. Swap runs
 * the base swap first and then rebuilds the name, so any order of source and target within it is
 * recomputed afterwards.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    [DebuggerDisplay("NodePairViewModel = {DisplayName}")]
    public class NodePairViewModel : ObjectPairViewModel
    {
        private const string s_children = "Children";

        public NodePairViewModel(
            ISetupComparisonViewModel setupComparisonViewModel,
            JObject sourceObject,
            JObject targetObject,
            IObjectPairViewModelFactory objectPairFactory,
            IPropertyPairViewModelFactory propertyPairFactory)
            : base(setupComparisonViewModel, sourceObject, targetObject, objectPairFactory, s_children, propertyPairFactory)
        {
            // Name is read from the base after its constructor has run; without it
            // DetermineDisplayName would dereference null.
            if (Name == null)
            {
                throw new NotSupportedException("Name property not found");
            }

            DetermineDisplayName();
            IsSetupNode = true;
        }

        private void DetermineDisplayName()
        {
            var nameSource = Name.SourceValue as string;
            var nameTarget = Name.TargetValue as string;

            if (string.IsNullOrEmpty(nameSource) &&
                string.IsNullOrEmpty(nameTarget))
            {
                // This shouldn't be encountered
                throw new NotSupportedException("Both names cannot be null");
            }

            // Handle the scenarios
            if (string.Equals(nameSource, nameTarget, StringComparison.CurrentCulture))
            {
                // Both empty was rejected above, so equality here means the same non-empty name on
                // both sides, shown once.
                DisplayName = nameSource;
                return;
            }

            if (!string.IsNullOrEmpty(nameSource) &&
                !string.IsNullOrEmpty(nameTarget))
            {
                // Both set but different: source "A" and target "B" give "A/B".
                DisplayName = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0}/{1}",
                    nameSource,
                    nameTarget);

                return;
            }

            // Only one side has a name, so that name is shown alone.
            if (!string.IsNullOrEmpty(nameSource))
            {
                DisplayName = nameSource;
                return;
            }

            DisplayName = nameTarget;
        }

        public override void Swap()
        {
            base.Swap();
            // Rebuilt after base.Swap, so if the Name values were exchanged, "A/B" becomes "B/A".
            DetermineDisplayName();
        }
    }
}
