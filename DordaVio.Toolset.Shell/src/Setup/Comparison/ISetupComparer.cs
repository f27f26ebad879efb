using System;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// Generates a setup comparison between two setups.
    /// </summary>
    public interface ISetupComparer
    {
        /// <summary>
        /// Generates a setup comparison between the specified source setup and target setup
        /// and returns it in the form of a setup comparison view model.
        /// </summary>
        /// <param name="sourceSetup">The source setup.</param>
        /// <param name="sourceSetupIsEmpty">Indicates whether or not the <paramref name="sourceSetup"/> is empty.</param>
        /// <param name="targetSetup">The target setup.</param>
        /// <param name="targetSetupIsEmpty">Indicates whether or not the <paramref name="targetSetup"/> is empty.</param>
        /// <param name="sourceProperties">When this method returns, contains the <see cref="ISetupComparisonProperties"/> of the
        /// source setup.</param>
        /// <param name="targetProperties">When this method returns, contains the <see cref="ISetupComparisonProperties"/> of the
        /// target setup.</param>
        void GenerateComparison(IOuterSetupViewModel sourceSetup, bool sourceSetupIsEmpty, IOuterSetupViewModel targetSetup,
            bool targetSetupIsEmpty, out ISetupComparisonProperties sourceProperties, out ISetupComparisonProperties targetProperties);

        /// <summary>
        /// If both <paramref name="setup1"/> and/or <paramref name="setup2"/> have unsaved changes, prompts the user to save
        /// them, saves the setups if allowed by the user, and returns a value indicating whether the users has saved or not.
        /// </summary>
        /// <param name="setup1">The first setup.</param>
        /// <param name="setup2">The second setup.</param>
        /// <returns>true of both setups have not unsaved changes, or the user has confirmed that a user should be saved;
        /// otherwise false</returns>
        bool PromptSaveSetupsIfUnsaved(IOuterSetupViewModel setup1, IOuterSetupViewModel setup2);
    }
}
