using System;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// Makes the two sides of a setup comparison from open setups: each setup's comparison report, its title,
    /// versions and file. The nodes of a side that stands for an empty setup are left out, so that every node of
    /// the other side shows as found on that side only.
    /// </summary>
    internal sealed class SetupComparer : ISetupComparer
    {
        private const string s_nodes = "Nodes";

        private readonly IStyledMessageBoxHelper m_messageBoxHelper;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;

        public SetupComparer(IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper)
        {
            m_messageBoxHelper = messageBoxHelper ?? throw new ArgumentNullException(nameof(messageBoxHelper));
            m_currentApplicationWrapper = currentApplicationWrapper ?? throw new ArgumentNullException(nameof(currentApplicationWrapper));
        }

        public void GenerateComparison(IOuterSetupViewModel sourceSetup, bool sourceSetupIsEmpty, IOuterSetupViewModel targetSetup,
            bool targetSetupIsEmpty, out ISetupComparisonProperties sourceProperties, out ISetupComparisonProperties targetProperties)
        {
            if (sourceSetup == null)
                throw new ArgumentNullException(nameof(sourceSetup));
            if (targetSetup == null)
                throw new ArgumentNullException(nameof(targetSetup));

            sourceProperties = CreateProperties(sourceSetup, sourceSetupIsEmpty);
            targetProperties = CreateProperties(targetSetup, targetSetupIsEmpty);
        }

        /// <summary>
        /// Asks to save the given setups (either may be null) that have unsaved changes, and saves them when the user
        /// agrees; false when the user declines, so the comparison does not go ahead.
        /// </summary>
        public bool PromptSaveSetupsIfUnsaved(IOuterSetupViewModel setup1, IOuterSetupViewModel setup2)
        {
            var unsaved = new[] { setup1, setup2 }.Where(setup => setup != null && setup.HasUnsavedChanges).ToList();
            if (unsaved.Count == 0)
                return true;

            MessageBoxResult answer = m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow, SetupResources.SetupsNeedSavingBeforeComparison,
                ApplicationDetails.FullApplicationTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK)
                return false;

            unsaved.ForEach(setup => setup.Save());
            return true;
        }

        private static ISetupComparisonProperties CreateProperties(IOuterSetupViewModel setup, bool isEmpty)
        {
            JObject report = setup.GenerateComparisonReport();
            if (isEmpty)
            {
                report[s_nodes] = new JArray();
            }

            return new SetupComparisonProperties(report, setup.Title, setup.Version, setup.ManufacturerVersion, setup.FilePath, setup.IsReadOnly);
        }
    }
}
