/*
 * Keeps a flat list of group headers and individual results built from the setup's validation
 * results, and rebuilds it each time the setup raises ValidationResultsChanged. The summary text
 * becomes the side menu item's name, and the item is shown only while results exist. The copy and
 * navigate commands act on the current item of the default collection view over that list, so a
 * header and a result are handled differently. Dispose detaches the handler from the setup.
 */
using DordaVio.Toolset;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// The view model for the error tracker display.
    /// </summary>
    public sealed class ErrorTrackerViewModel : DisposableNotifyPropertyChangedBase, ISideMenuItemViewModel
    {
        #region Constructor(s)

        /// <summary>
        /// Initialises a new instance of the <see cref="ErrorTrackerViewModel"/> class.
        /// </summary>
        /// <param name="setup">The setup from which to draw error information.</param>
        /// <param name="navigationService">The navigation service.</param>
        public ErrorTrackerViewModel(ISetup setup, INavigationService navigationService)
        {
            m_setup = setup ?? throw new ArgumentNullException(nameof(setup));
            m_navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));

            // Both CanExecute checks only test whether the view's CurrentItem is non-null, so
            // either command can be enabled while a group header is current.
            CopyErrorCommand = new SimpleCommand(CopyError_Executed, CopyError_CanExecute);
            NavigateToErrorCommand = new SimpleCommand(NavigateToError_Executed, NavigateToError_CanExecute);

            // The default view is the one WPF bindings to ValidationResults share, so the
            // selection made in a bound list reaches CurrentItem, which the commands read.
            m_validationResultsView = CollectionViewSource.GetDefaultView(m_validationResults);

            // Subscribing comes before the first refresh, so the list is filled at construction
            // and not only after the setup's first change.
            m_setup.ValidationResultsChanged += m_setup_ValidationResultsChanged;
            RefreshValidationResults();
        }

        #endregion
        #region DisposableNotifyPropertyChangedBase Members

        /// <summary>
        /// Releases resources owned by the instance.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Clearing m_setup after unsubscribing makes a second Dispose call do nothing.
            if (m_setup != null)
            {
                m_setup.ValidationResultsChanged -= m_setup_ValidationResultsChanged;
                m_setup = null;
            }
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the validation results.
        /// </summary>
        public ObservableCollection<object> ValidationResults
        {
            get { return m_validationResults; }
        }

        /// <summary>
        /// Gets a value indicating whether the setup has validation results.
        /// </summary>
        public bool HasValidationResults
        {
            get { return m_hasValidationResults; }
            private set
            {
                // Display also gets a change notification because its getter returns this
                // property.
                if (m_hasValidationResults != value)
                {
                    m_hasValidationResults = value;
                    OnPropertyChanged(nameof(HasValidationResults));
                    OnPropertyChanged(nameof(Display));
                }
            }
        }

        /// <summary>
        /// Gets the error text.
        /// </summary>
        public string ValidationText
        {
            get { return m_validationText; }
            private set
            {
                // Name also gets a change notification because its getter returns this property.
                if (m_validationText != value)
                {
                    m_validationText = value;
                    OnPropertyChanged(nameof(ValidationText));
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        #endregion
        #region ISideMenuItemViewModel Members

        /// <summary>
        /// Gets the name of the side menu item.
        /// </summary>
        public string Name
        {
            get { return ValidationText; }
        }
        /// <summary>
        /// Gets a value indicating whether to show the side menu item.
        /// </summary>
        public bool Display
        {
            get { return HasValidationResults; }
        }

        #endregion
        #region Commands

        /// <summary>
        /// Gets a command that can copy information about the selected validation results to the clipboard.
        /// </summary>
        public SimpleCommand CopyErrorCommand { get; }

        private bool CopyError_CanExecute()
        {
            return (m_validationResultsView.CurrentItem != null);
        }
        private void CopyError_Executed()
        {
            // CurrentItem holds either a single result or a group header, since both kinds share
            // one list.
            var validationResult = (m_validationResultsView.CurrentItem as ValidationResultViewModel);
            if (validationResult != null)
            {
                Clipboard.SetText(validationResult.Description);
            }
            else
            {
                var resultGroup = m_validationResultsView.CurrentItem;
                var group = (resultGroup as ValidationResultGroupViewModel);
                if (group != null)
                {
                    // A header copies every result whose Group is that same header instance. For
                    // example, a warning header with two results puts "first\r\nsecond" on the
                    // clipboard.
                    var selectedGroupResults = m_validationResults
                        .OfType<ValidationResultViewModel>()
                        .Where(r => ReferenceEquals(r.Group, group));

                    var results = string.Join("\r\n", selectedGroupResults.Select(r => r.Description));
                    Clipboard.SetText(results);
                }
            }
        }

        /// <summary>
        /// Gets a command that can navigate to the element associated with the selected validation result.
        /// </summary>
        public SimpleCommand NavigateToErrorCommand { get; }

        private bool NavigateToError_CanExecute()
        {
            return (m_validationResultsView.CurrentItem != null);
        }
        private void NavigateToError_Executed()
        {
            // When a group header is current, nothing happens because it has no source element.
            var validationResult = (m_validationResultsView.CurrentItem as ValidationResultViewModel);
            if (validationResult != null)
            {
                // The wait cursor stays until the using block disposes the override, which happens
                // even if NavigateTo throws.
                using (new OverrideCursor(Cursors.Wait))
                {
                    m_navigationService.NavigateTo(validationResult.SourceElement);
                }
            }
        }

        #endregion
        #region Event Handling

        private void m_setup_ValidationResultsChanged(object sender, EventArgs e)
        {
            RefreshValidationResults();
        }
        private void RefreshValidationResults()
        {
            // The list is cleared and rebuilt in full. The visibility flag comes from the setup's
            // raw results, not from the groups added below.
            m_validationResults.Clear();
            HasValidationResults = (m_setup.ValidationResults.Any());

            string errorText = String.Empty;
            string warningText = String.Empty;
            string infoText = String.Empty;
            // Critical and Error both land in the error group. These queries are deferred, so Any,
            // Count and Select each enumerate the setup's results again.
            var errors = m_setup.ValidationResults.Where(v => v.Severity == ValidationSeverity.Critical || v.Severity == ValidationSeverity.Error);
            var warnings = m_setup.ValidationResults.Where(v => v.Severity == ValidationSeverity.Warning);
            var infos = m_setup.ValidationResults.Where(v => v.Severity == ValidationSeverity.Informational);

            if (errors.Any())
            {
                errorText = String.Format(System.Globalization.CultureInfo.InvariantCulture, SetupResources.ValidationErrorCount, errors.Count());
                // The three group objects are reused across refreshes and only their Name changes,
                // so the ReferenceEquals match in CopyError_Executed keeps working.
                m_errorGroup.Name = errorText;
                m_validationResults.Add(m_errorGroup);
                // Each header is added directly before its own results, and the groups always come
                // in the order errors, warnings, informational.
                m_validationResults.AddRange(errors.Select((ValidationResult error) => new ValidationResultViewModel(error, m_errorGroup)));
            }

            if (warnings.Any())
            {
                warningText = String.Format(System.Globalization.CultureInfo.InvariantCulture, SetupResources.ValidationWarningCount, warnings.Count());
                m_warningGroup.Name = warningText;
                m_validationResults.Add(m_warningGroup);
                m_validationResults.AddRange(warnings.Select((ValidationResult warning) => new ValidationResultViewModel(warning, m_warningGroup)));
            }

            if (infos.Any())
            {
                infoText = String.Format(System.Globalization.CultureInfo.InvariantCulture, SetupResources.ValidationInfoCount, infos.Count());
                m_infoGroup.Name = infoText;
                m_validationResults.Add(m_infoGroup);
                m_validationResults.AddRange(infos.Select((ValidationResult info) => new ValidationResultViewModel(info, m_infoGroup)));
            }

            // Trim removes spaces left at either end by empty parts. For example, "3 errors" with
            // no warnings or infos joins to "3 errors  " and trims to "3 errors". When only the
            // warning part is empty, the two spaces between the error and info texts remain.
            ValidationText = String.Join(" ", errorText, warningText, infoText).Trim();
        }

        #endregion
        #region Fields

        private ISetup m_setup;
        private readonly INavigationService m_navigationService;
        private readonly ObservableCollection<object> m_validationResults = new ObservableCollection<object>();
        /// <summary>
        /// Each group is created once with a fixed severity, and its Name is reassigned on each
        /// refresh.
        /// </summary>
        private readonly ValidationResultGroupViewModel m_errorGroup = new ValidationResultGroupViewModel(ValidationSeverity.Error);
        private readonly ValidationResultGroupViewModel m_warningGroup = new ValidationResultGroupViewModel(ValidationSeverity.Warning);
        private readonly ValidationResultGroupViewModel m_infoGroup = new ValidationResultGroupViewModel(ValidationSeverity.Informational);
        private readonly ICollectionView m_validationResultsView;

        /// <summary>
        /// These are backing fields for the change-notifying properties. Their setters raise events
        /// only when the value actually changes.
        /// </summary>
        private bool m_hasValidationResults;
        private string m_validationText;
        #endregion
    }
}
