using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// The setup section, holding the setup repository, the open setups and the open setup comparisons.
    /// </summary>
    public interface ISetupSectionViewModel : IDisposable
    {
        /// <summary>
        /// The command bindings of the section.
        /// </summary>
        CommandBindingCollection CommandBindings { get; }

        /// <summary>
        /// Is the section selected?
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// The setup comparisons that are open.
        /// </summary>
        ObservableCollection<ISetupComparisonViewModel> OpenSetupComparisons { get; }

        /// <summary>
        /// The setups that are open.
        /// </summary>
        ObservableCollection<OuterSetupViewModel> OpenSetups { get; }

        /// <summary>
        /// The tabs displayed in the section.
        /// </summary>
        ObservableCollection<object> Tabs { get; }

        /// <summary>
        /// The setup repository.
        /// </summary>
        ISetupRepositoryViewModel SetupRepository { get; }

        /// <summary>
        /// Open a setup.
        /// </summary>
        /// <param name="filePath">The file path of the setup.</param>
        /// <param name="addTab">Should a tab be added for the setup?</param>
        /// <param name="isReadOnly">Should the setup be opened read only?</param>
        /// <param name="openingDuringSetupComparison">Is the setup being opened during a setup comparison?</param>
        /// <returns>The opened setup.</returns>
        IOuterSetupViewModel OpenSetup(string filePath, bool addTab, bool isReadOnly, bool openingDuringSetupComparison);

        /// <summary>
        /// Open a comparison of two setups.
        /// </summary>
        /// <param name="sourceProperties">The properties of the source setup.</param>
        /// <param name="targetProperties">The properties of the target setup.</param>
        void OpenSetupComparison(ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties);

        /// <summary>
        /// Open a comparison of two setups.
        /// </summary>
        /// <param name="sourceProperties">The properties of the source setup.</param>
        /// <param name="targetProperties">The properties of the target setup.</param>
        /// <param name="isSingleSetup">Are the source and target the same setup?</param>
        void OpenSetupComparison(ISetupComparisonProperties sourceProperties, ISetupComparisonProperties targetProperties, bool isSingleSetup);

        /// <summary>
        /// Generates a comparison between a setup before and after a merge.
        /// </summary>
        /// <param name="preMergeProperties">The properties of the setup before the merge.</param>
        /// <param name="postMergeProperties">The properties of the setup after the merge.</param>
        /// <returns>The setup comparison.</returns>
        ISetupComparisonViewModel GenerateMergeReportComparison(SetupComparisonProperties preMergeProperties, SetupComparisonProperties postMergeProperties);

        /// <summary>
        /// Navigate to a particular uri in a setup.
        /// </summary>
        /// <param name="uri">The uri to navigate to.</param>
        /// <param name="setupFilePath">The file path of the setup.</param>
        void NavigateTo(string uri, string setupFilePath);
    }
}
