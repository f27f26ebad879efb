/*
 * Turns a finished setup comparison into a read-only tree of merge report items and lets the user
 * accept the merge. The constructor derives the display name and the maintain-setup option, builds
 * Changes once, and wires AcceptMerge to a handler that saves the setup and then raises Close for
 * the hosting window. Only differing node pairs reach the report, and an empty result gets a
 * single placeholder item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class MergeReportViewModel : NotifyPropertyChangedBase
    {
        private readonly ISetupRepositoryViewModel m_setupRepository;
        private readonly IOuterSetupViewModel m_setup;
        private bool m_maintainSetup;

        public MergeReportViewModel(ISetupRepositoryViewModel setupRepository,
                                    IOuterSetupViewModel setup,
                                    ISetupComparisonViewModel mergeResultComparison)
        {
            if (setupRepository == null)
                throw new ArgumentNullException("setupRepository");

            if (setup == null)
                throw new ArgumentNullException("setup");

            if (mergeResultComparison == null)
                throw new ArgumentNullException("mergeResultComparison");

            m_setupRepository = setupRepository;
            m_setup = setup;

            // TrimEnd strips every trailing '*' from the title, so "Rig A**" becomes "Rig A".
            SetupName = setup.Title.TrimEnd('*');

            // The option to keep the original setup appears only when the merge target has no
            // version history.
            ShowMaintainSetupOption = !mergeResultComparison.TargetProperties.HasVersionHistory;

            // Changes is built here, once; later edits to the comparison are not reflected in the
            // report.
            GenerateReport(mergeResultComparison);

            AcceptMerge = new ParameterlessCommand(OnAcceptMerge);
        }

        public string SetupName { get; private set; }

        public IEnumerable<MergeReportItem> Changes { get; private set; }

        public bool ShowMaintainSetupOption { get; }

        public bool MaintainSetup
        {
            get { return m_maintainSetup; }
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value twice
                // notifies once.
                if (m_maintainSetup != value)
                {
                    m_maintainSetup = value;
                    OnPropertyChanged("MaintainSetup");
                }
            }
        }

        /// <summary>
        /// Occurs when the view model requests that the view be closed.
        /// </summary>
        public event EventHandler Close;

        private void OnClose()
        {
            if (Close != null)
                Close(this, EventArgs.Empty);
        }

        public IParameterlessCommand AcceptMerge { get; private set; }

        private void OnAcceptMerge()
        {
            // When MaintainSetup is set, the merged result goes to a new file and the original
            // file is left as it was; otherwise the setup is saved in place.
            if (MaintainSetup)
            {
                // The repository derives the duplicate path from the current file path with the
                // "Merged" suffix.
                string duplicatedSetupFilePath = m_setupRepository.FormatDuplicateSetupFilePath(m_setup.FilePath,
                                                                                                "Merged");
                m_setup.SaveAs(duplicatedSetupFilePath, false);
            }
            else
                m_setup.Save();

            // Close is raised only after SaveAs or Save returns; if saving throws, the window
            // stays open.
            OnClose();
        }

        private void GenerateReport(ISetupComparisonViewModel mergeComparison)
        {
            List<MergeReportItem> mergeReportItems = new List<MergeReportItem>();

            // Pairs with no differences are left out of the report entirely.
            foreach (
                IObjectPairViewModel pair in
                    mergeComparison.NodePairs.Where(n => n.State != SetupComparisonState.NoDifferences))
            {
                // Each top-level item copies the pair's display name and comparison state.
                MergeReportItem mergeReportItem = new MergeReportItem(pair.DisplayName, pair.State);

                AddChildren(mergeReportItem, pair);

                mergeReportItems.Add(mergeReportItem);
            }

            // With no differing pairs, the report still shows one NoDifferences item carrying the
            // no-visible-changes text, so Changes is never empty.
            if (!mergeReportItems.Any())
                mergeReportItems.Add(new MergeReportItem(SetupResources.MergeReport_NoVisibleChanges,
                                                         SetupComparisonState.NoDifferences));

            Changes = mergeReportItems;
        }

        private void AddChildren(MergeReportItem parentNode, IObjectPairViewModel parent)
        {
            // Children with no differences are skipped, just as at the top level.
            foreach (IObjectPairViewModel pair in parent.Children.Where(c => c.State != SetupComparisonState.NoDifferences))
            {
                MergeReportItem childNode = new MergeReportItem(pair.DisplayName, pair.State);

                parentNode.Children.Add(childNode);

                // Only children marked Differences are walked further; children in any other state
                // are added as leaves.
                if (pair.State == SetupComparisonState.Differences)
                    AddChildren(childNode, pair);
            }
        }
    }
}
