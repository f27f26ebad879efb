using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A view model that stores a pairing of two objects being compared (a source and target object) and metadata
    /// for how to display that pairing of objects in a setup comparison view.
    /// </summary>
    public interface IObjectPairViewModel : IHasDisplayName, IHasSetupComparisonState, ISwappable
    {
        /// <summary>
        /// Gets the setup comparison view model this object pair belongs to.
        /// </summary>
        ISetupComparisonViewModel SetupComparisonViewModel { get; }

        /// <summary>
        /// Gets a collection of the children of this <see cref="IObjectPairViewModel"/>.
        /// </summary>
        IEnumerable<IObjectPairViewModel> Children { get; }

        /// <summary>
        /// Gets an enumerator for children, their children, and so on.
        /// </summary>
        IEnumerable<IObjectPairViewModel> RecursiveChildren { get; }

        /// <summary>
        /// Gets an enumerator for children, their children, and so on, including this object pair.
        /// </summary>
        IEnumerable<IObjectPairViewModel> RecursiveChildrenIncludingSelf { get; }

        /// <summary>
        /// Gets an object pair view model for the name of this pair.
        /// </summary>
        IPropertyPairViewModel Name { get; }

        /// <summary>
        /// Gets a value indicating whether this pair represents the setup node.
        /// </summary>
        bool IsSetupNode { get; }

        /// <summary>
        /// Gets an object pair view model indicating whether the current pair can be merged between source and target.
        /// </summary>
        IPropertyPairViewModel CanMerge { get; }

        /// <summary>
        /// Gets a value indicating whether this pair of objects can be merged.
        /// </summary>
        bool PairCanBeMerged { get; }

        /// <summary>
        /// Gets or sets a value indicating whether this object pair has been selected/checked to be merged.
        /// </summary>
        bool IsSelectedForMerge { get; set; }

        /// <summary>
        /// IsSelectedForMerge has change.
        /// </summary>
        event EventHandler IsSelectedForMergeChanged;

        /// <summary>
        /// Gets or sets a value indicating whether all the children of this object have been selected/checked to be merged.
        /// </summary>
        bool ChildrenAreAllSelectedForMerge { get; set; }

        /// <summary>
        /// ChildrenAreAllSelectedForMerge has changed.
        /// </summary>
        event EventHandler ChildrenAreAllSelectedForMergeChanged;

        /// <summary>
        /// Gets a value indicating whether the option to "select children for merge" should be displayed for this node.
        /// </summary>
        bool DisplayMergeSelectChildren { get; }

        /// <summary>
        /// Gets an object pair view model for whether the parent of this pair can have children added.
        /// </summary>
        IPropertyPairViewModel CanAddChildren { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the source object's parent object can have this object added as a child.
        /// </summary>
        bool SourceParentCanAddChildren { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the target object's parent object can have this object added as a child.
        /// </summary>
        bool TargetParentCanAddChildren { get; set; }

        /// <summary>
        /// Gets an object pair view model for the hash of this pair.
        /// </summary>
        IPropertyPairViewModel Hash { get; }

        /// <summary>
        /// Gets an object pair view model for the locked state of this pair.
        /// </summary>
        IPropertyPairViewModel IsLocked { get; }

        /// <summary>
        /// Gets an object pair view model for the manufacturer status of this pair.
        /// </summary>
        IPropertyPairViewModel ManufacturerStatus { get; }

        /// <summary>
        /// Gets an object pair view model for the URI of this pair.
        /// </summary>
        IPropertyPairViewModel Uri { get; }

        /// <summary>
        /// Gets the source manufacturer status.
        /// </summary>
        ManufacturerStatus SourceManufacturerStatus { get; }

        /// <summary>
        /// Gets the target manufacturer status.
        /// </summary>
        ManufacturerStatus TargetManufacturerStatus { get; }

        /// <summary>
        /// Gets the property pairs of this object pair.
        /// </summary>
        IEnumerable<IPropertyPairViewModel> Properties { get; }

        /// <summary>
        /// Gets a value indicating whether the source messages column should be displayed for this instance.
        /// </summary>
        bool DisplaySourceMessage { get; }

        /// <summary>
        /// Gets a value indicating whether the target messages column should be displayed for this instance.
        /// </summary>
        bool DisplayTargetMessage { get; }

        /// <summary>
        /// Gets a value indicating whether or not this pair is a locked item.
        /// </summary>
        bool IsItemLocked { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to view the merge selector in the Merge Report.
        /// </summary>
        bool EnableMergeSelector { get; set; }
    }
}
