using System;
using System.Collections.Generic;
using DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A view model that contains and compares the properties of two metadata instances.
    /// </summary>
    public interface ISetupComparisonViewModel : ITabContent, ITreeRootSource, IDisposable
    {
        /// <summary>
        /// Gets the object pairs compared by this setup comparison.
        /// </summary>
        IEnumerable<IObjectPairViewModel> NodePairs { get; }

        /// <summary>
        /// Gets the title for the setup comparison.
        /// This is typically "Source vs Target"; however, when both the source and target are the same setup, the title
        ///   only contains the source name.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets a value indicating whether the source and target are the same setup. In that case the comparison should
        ///   be displayed as a single setup.
        /// </summary>
        bool IsSingleSetup { get; }

        /// <summary>
        /// Gets a value indicating whether there are differences in this comparison.
        /// </summary>
        bool HasDifferences { get; }

        /// <summary>
        /// Gets or sets a value indicating whether this setup comparison is in merge mode.
        /// </summary>
        bool IsInMergeMode { get; set; }

        /// <summary>
        /// Gets a value indicating whether the version of the source setup is compatible with the version of the
        ///   target setup. For use with merge mode.
        /// </summary>
        bool AreVersionsCompatible { get; }

        /// <summary>
        /// Gets type of merge to occur.
        /// </summary>
        SetupVersionMergeType VersionMergeType { get; }

        /// <summary>
        /// The in merge mode property has chaneged.
        /// </summary>
        event EventHandler IsInMergeModeChanged;

        /// <summary>
        /// Gets properties of the source setup for this comparison.
        /// </summary>
        ISetupComparisonProperties SourceProperties { get; }

        /// <summary>
        /// Gets properties of the target setup for this comparison.
        /// </summary>
        ISetupComparisonProperties TargetProperties { get; }

        /// <summary>
        /// Gets the enforcer of the merge rule of the version numbers.
        /// </summary>
        ISetupVersionMergeRulesEnforcer VersionMergeRulesEnforcer { get; }

        /// <summary>
        /// A command that can refresh the setup comparison data.
        /// </summary>
        IParameterlessCommand Refresh { get; }

        /// <summary>
        /// The command that can be used to navigate to the source setup.
        /// </summary>
        IParameterCommand<string> NavigateToSource { get; }

        /// <summary>
        /// The command that can be used to navigate to the target setup.
        /// </summary>
        IParameterCommand<string> NavigateToTarget { get; }

        /// <summary>
        /// Marks the dirty.
        /// </summary>
        void MarkDirty();
    }

    /// <summary>
    /// Enforces the merge rule of the version numbers.
    /// </summary>
    public interface ISetupVersionMergeRulesEnforcer
    {
        /// <summary>
        /// Returns true when the version numbers of the setups allow this object pair to be merged.
        /// </summary>
        bool CanMerge(IObjectPairViewModel objectPair);
    }

    /// <summary>
    /// Determines what type of merge version of the setup should be created.
    /// </summary>
    public enum SetupVersionMergeType
    {
        /// <summary>
        /// No merge version.
        /// </summary>
        NoVersion = 0,
        /// <summary>
        /// Source/Manufacturer - Target/Manufacturer.
        /// </summary>
        SourceManufacturerTargetManufacturer,
        /// <summary>
        /// Source/Manufacturer - Target/User.
        /// </summary>
        SourceManufacturerTargetUser,
        /// <summary>
        /// Source/User - Target/User. 
        /// </summary>
        SourceUserTargetUser,
        /// <summary>
        /// Source/User - Target/Manufacturer. 
        /// </summary>
        SourceUserTargetManufacturer,
        /// <summary>
        /// Target/Manufacturer - Target/User.
        /// </summary>
        TargetVersionOnly
    }
}
