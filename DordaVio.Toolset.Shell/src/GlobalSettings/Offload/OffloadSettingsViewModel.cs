/*
 * Backs the offload tab of the global settings by copying the stored OffloadOptions into editable
 * fields and exposing them as change-notifying properties for the view. Each setter that changes a
 * path or the threshold reruns Validate, which fills ValidationResults, recomputes CanApply and
 * refreshes PreviewPath, and every setter marks HasUnsavedChanges. Apply writes the edited values
 * back and saves them, but only when something changed and validation passed. Reset reloads from
 * the options and clears the unsaved flag. Two commands open a folder picker for the root path and
 * a modal editor for the relative pattern.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings.Offload
{
    /// <summary>
    /// View Model for the offload tab in the global settings
    /// </summary>
    [DefaultView(typeof(OffloadSettingsView))]
    public class OffloadSettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// The options object that Reset reads from and Apply writes to and saves; edits stay in
        /// the fields below until Apply.
        /// </summary>
        private readonly OffloadOptions m_offloadOptions;
        /// <summary>
        /// Supplies the relative path suggestions and is handed on to the relative path editor
        /// window.
        /// </summary>
        private readonly OutingProperties m_outingProperties;

        private string m_relativeOffloadPath;
        
        /// <summary>
        /// Keys the relative path entry in ValidationResults, under the same name as the property.
        /// </summary>
        private const string s_relativeOffloadPathPropertyName = "RelativeOffloadPath";

        private string m_rootOffloadPath;
        
        private const string s_rootOffloadPathPropertyName = "RootOffloadPath";

        /// <summary>
        /// Assigned only through PreviewPath, which only Validate sets; it holds either the
        /// combined path or a message.
        /// </summary>
        private string m_previewPath;

        /// <summary>
        /// Event argument instances are created once and reused for every notification of their
        /// property.
        /// </summary>
        private static readonly PropertyChangedEventArgs 
            s_deleteOutingsOnOffloadPropertyChangedEventArgs =
                new PropertyChangedEventArgs("DeleteOutingsOnOffload");

        private static readonly PropertyChangedEventArgs
            s_previewPathPropertyChangedEventArgs = new PropertyChangedEventArgs("PreviewPath");

        private static readonly PropertyChangedEventArgs
            s_rootOffloadPathPropertyChangedEventArgs = new PropertyChangedEventArgs("RootOffloadPath");

        private static readonly PropertyChangedEventArgs
            s_relativeOffloadPathPropertyChangedEventArgs = new PropertyChangedEventArgs("RelativeOffloadPath");

        /// <summary>
        /// Keys the threshold entry in ValidationResults.
        /// </summary>
        private const string s_shortOutingThresholdSecondsName = "ShortOutingThresholdSeconds";

        /// <summary>
        /// Allows surrounding spaces and a decimal point but no sign or group separators, so " 30 "
        /// is accepted; an int only takes a zero fraction, so 30.0 passes while 30.5 fails.
        /// Validate and Apply share this style, so text that validates also parses.
        /// </summary>
        private const NumberStyles s_shortOutingThresholdNumberStyle =
            NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowDecimalPoint;

        private static readonly PropertyChangedEventArgs
            s_shortOutingThesholdSecondsPropertyChangedArgs =
                new PropertyChangedEventArgs("ShortOutingThresholdSeconds");

        /// <summary>
        /// Kept as the text the user typed; it becomes a number only in Apply, after Validate has
        /// accepted it.
        /// </summary>
        private string m_shortOutingThresholdSeconds;

        private bool m_showShortOutings;
        
        private static readonly PropertyChangedEventArgs
            s_showShortOutingsPropertyChangedEventArgs = new PropertyChangedEventArgs("ShowShortOutings");

        private bool m_showDeletedOutings;

        private static readonly PropertyChangedEventArgs
            s_showDeletedOutingsPropertyChangedEventArgs = new PropertyChangedEventArgs("ShowDeletedOutings");

        private bool m_isAutoOffloadEnabled;

        private static readonly PropertyChangedEventArgs
            s_isAutoOffloadEnabledPropertyChangedEventArgs = new PropertyChangedEventArgs("IsAutoOffloadEnabled");
        
        private static readonly PropertyChangedEventArgs
            s_showPreviewSizeWarningPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(ShowPreviewSizeWarning));

        private bool m_deleteOutingsOnOffload;

        /// <summary>
        /// Both dependencies are required and are stored before Reset, because Reset reads the
        /// options straight away.
        /// </summary>
        public OffloadSettingsViewModel(
            OffloadOptions offloadOptions,
            OutingProperties outingProperties)
            : base(OffloadSettingsResources.OffloadSettingsDisplayName)
        {
            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }

            if (outingProperties == null)
            {
                throw new ArgumentNullException(nameof(outingProperties));
            }

            this.m_offloadOptions = offloadOptions;
            this.m_outingProperties = outingProperties;
            
            // Loads the editable fields from the options and validates them, so the view starts
            // from the saved state with no unsaved changes.
            Reset();

            this.BrowseRootOffloadPathCommand = 
                new ParameterlessCommand(BrowseRootOffloadPath);

            this.EditRelativeOffloadPathCommand =
                new ParameterlessCommand(EditRelativeOffloadPath);

            Validate();
        }

        /// <summary>
        /// Creates the view with this instance as its data context, so its bindings resolve against
        /// these properties.
        /// </summary>
        protected override FrameworkElement CreateSettingsView()
        {
            return new OffloadSettingsView { DataContext = this };
        }

        /// <summary>
        /// Save the values to the session
        /// </summary>
        public override void Apply()
        {
            // Nothing is written unless something changed and the last Validate passed, so an
            // invalid threshold never reaches int.Parse.
            if (HasUnsavedChanges == true && CanApply == true)
            {
                // Parses with the same style and culture that Validate used, so text accepted
                // there converts here; for example " 45 " becomes 45.
                this.m_offloadOptions.ShortOutingThresholdSeconds = int.Parse(
                    ShortOutingThresholdSeconds,
                    s_shortOutingThresholdNumberStyle,
                    CultureInfo.CurrentCulture);

                this.m_offloadOptions.ShowShortOutings = ShowShortOutings;
                this.m_offloadOptions.ShowDeletedOutings = ShowDeletedOutings;
                this.m_offloadOptions.IsAutoOffloadEnabled = IsAutoOffloadEnabled;
                this.m_offloadOptions.RootOffloadPath = RootOffloadPath;
                this.m_offloadOptions.RelativeOffloadPath = RelativeOffloadPath;
                this.m_offloadOptions.DeleteOutingsOnOffload = DeleteOutingsOnOffload;

                // Persists only after every field has been copied, so Save sees the full set of
                // edits.
                this.m_offloadOptions.Save();

                // Cleared only after saving; a skipped apply leaves the flag as it was.
                HasUnsavedChanges = false;
            }
        }

        /// <summary>
        /// Revert to previously saved values
        /// </summary>
        public override void Reset()
        {
            // Writes the backing fields directly rather than through the setters, so no per-value
            // HasUnsavedChanges or notification fires while reloading.
            this.m_isAutoOffloadEnabled= 
                this.m_offloadOptions.IsAutoOffloadEnabled;

            // The stored integer becomes text in the current culture, which is the culture
            // Validate and Apply parse with.
            this.m_shortOutingThresholdSeconds =
                this.m_offloadOptions.ShortOutingThresholdSeconds.ToString(CultureInfo.CurrentCulture);

            this.m_showShortOutings = 
                this.m_offloadOptions.ShowShortOutings;

            this.m_showDeletedOutings =
                this.m_offloadOptions.ShowDeletedOutings;

            this.m_relativeOffloadPath =
                this.m_offloadOptions.RelativeOffloadPath;

            this.m_rootOffloadPath =
                this.m_offloadOptions.RootOffloadPath;

            this.m_deleteOutingsOnOffload =
                this.m_offloadOptions.DeleteOutingsOnOffload;

            // Validates before the notifications go out, so CanApply and PreviewPath already match
            // the reloaded values when the view rereads the properties.
            Validate();

            // One notification per reloaded property, since the direct field writes above raise
            // none.
            OnPropertyChanged(s_isAutoOffloadEnabledPropertyChangedEventArgs);
            OnPropertyChanged(s_shortOutingThesholdSecondsPropertyChangedArgs);
            OnPropertyChanged(s_showShortOutingsPropertyChangedEventArgs);
            OnPropertyChanged(s_showDeletedOutingsPropertyChangedEventArgs);
            OnPropertyChanged(s_relativeOffloadPathPropertyChangedEventArgs);
            OnPropertyChanged(s_rootOffloadPathPropertyChangedEventArgs);
            OnPropertyChanged(s_deleteOutingsOnOffloadPropertyChangedEventArgs);

            // Set last, so the reload itself never counts as an edit.
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// The root off-load location (where to copy outings to)
        /// </summary>
        public string RootOffloadPath
        {
            get
            {
                return this.m_rootOffloadPath;
            }
            set
            {
                // Equal values return early, so rebinding the same text neither revalidates nor
                // marks the settings dirty.
                if (this.m_rootOffloadPath != value)
                {
                    this.m_rootOffloadPath = value;

                    // Revalidating here refreshes the root path result, CanApply and PreviewPath
                    // on every edit.
                    Validate();

                    OnPropertyChanged(s_rootOffloadPathPropertyChangedEventArgs);
                    
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// The relative off-load location with place holders
        /// </summary>
        public string RelativeOffloadPath
        {
            get
            {
                return this.m_relativeOffloadPath;
            }
            set
            {
                if (this.m_relativeOffloadPath != value)
                {
                    this.m_relativeOffloadPath = value;

                    // The pattern feeds the preview, so validation reruns before the property
                    // notification.
                    Validate();

                    OnPropertyChanged(s_relativeOffloadPathPropertyChangedEventArgs);
                    
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// The last computed example of what the combined <see cref="RootOffloadPath"/> 
        /// and <see cref="RelativeOffloadPath"/> would look like.
        /// This holds a message instead if the settings are invalid. 
        /// </summary>
        public string PreviewPath
        {
            get
            {
                return this.m_previewPath;
            }

            // Only Validate assigns this, once it has worked out whether the settings are valid.
            private set
            {
                if (this.m_previewPath != value)
                {
                    this.m_previewPath = value;

                    OnPropertyChanged(s_previewPathPropertyChangedEventArgs);
                    // ShowPreviewSizeWarning is computed from the preview, so its notification
                    // accompanies every preview change.
                    OnPropertyChanged(s_showPreviewSizeWarningPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// True only when the settings are valid and the combined preview fails the path length
        /// check; while the settings are invalid the preview holds a message, and that message is
        /// never measured.
        /// </summary>
        public bool ShowPreviewSizeWarning =>
            CanApply &&
            !OutingProperties.ValidPathLength(this.m_previewPath);

        /// <summary>
        /// The threshold for showing short outings. The <see cref="ShowShortOutings"/> flag must be enabled for this to be used.
        /// </summary>
        public string ShortOutingThresholdSeconds
        {
            get
            {
                return this.m_shortOutingThresholdSeconds;
            }

            set
            {
                if (this.m_shortOutingThresholdSeconds != value)
                {
                    this.m_shortOutingThresholdSeconds = value;

                    OnPropertyChanged(s_shortOutingThesholdSecondsPropertyChangedArgs);

                    // Unlike the flag setters below, this setter revalidates, because the text may
                    // not parse or may be negative.
                    Validate();

                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Do we want to show short outings?
        /// </summary>
        public bool ShowShortOutings
        {
            get
            {
                return this.m_showShortOutings;
            }

            set
            {
                // The flags have no validation rule, so a change only notifies and marks unsaved
                // changes.
                if (this.m_showShortOutings != value)
                {
                    this.m_showShortOutings = value;

                    OnPropertyChanged(s_showShortOutingsPropertyChangedEventArgs);

                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Do we want to show deleted outings?
        /// </summary>
        public bool ShowDeletedOutings
        {
            get
            {
                return this.m_showDeletedOutings;
            }

            set
            {
                if (this.m_showDeletedOutings != value)
                {
                    this.m_showDeletedOutings = value;

                    OnPropertyChanged(s_showDeletedOutingsPropertyChangedEventArgs);

                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Do we want outings to be offloaded automatically (true), or should they be offloaded manually (false)?
        /// </summary>
        public bool IsAutoOffloadEnabled
        {
            get
            {
                return this.m_isAutoOffloadEnabled;
            }

            set
            {
                if (this.m_isAutoOffloadEnabled != value)
                {
                    this.m_isAutoOffloadEnabled = value;

                    OnPropertyChanged(s_isAutoOffloadEnabledPropertyChangedEventArgs);

                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Whether to delete outings after offloading them
        /// </summary>
        public bool DeleteOutingsOnOffload
        {
            get
            {
                return this.m_deleteOutingsOnOffload;
            }

            set
            {
                if (this.m_deleteOutingsOnOffload != value)
                {
                    this.m_deleteOutingsOnOffload = value;

                    OnPropertyChanged(s_deleteOutingsOnOffloadPropertyChangedEventArgs);

                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// An <see cref="IEnumerable{T}"/> containing previously applied relative off-load path patterns.
        /// </summary>
        public IEnumerable<string> RelativeOffloadPathSuggestions =>
            this.m_outingProperties.RelativeOffloadPathSuggestions;


        /// <summary>
        /// Rebuilds the three validation entries, derives CanApply from every entry in
        /// ValidationResults, then sets PreviewPath. It must run after any change to a validated
        /// value.
        /// </summary>
        protected override void Validate()
        {
            ValidationResults[s_relativeOffloadPathPropertyName] =
                OutingProperties.ValidateRelativePath(RelativeOffloadPath);

            ValidationResults[s_rootOffloadPathPropertyName] =
                OutingProperties.ValidateRootPath(RootOffloadPath);

            int shortOutingThreshold;

            // Accepts only text that parses as a non-negative int with the shared style and
            // culture; empty or null text fails TryParse and gets the invalid-threshold message.
            if (int.TryParse(
                    this.m_shortOutingThresholdSeconds,
                    s_shortOutingThresholdNumberStyle,
                    CultureInfo.CurrentCulture,
                    out shortOutingThreshold)
                && shortOutingThreshold >= 0)
            {
                ValidationResults[s_shortOutingThresholdSecondsName] =
                    System.Windows.Controls.ValidationResult.ValidResult;
            }
            else
            {
                ValidationResults[s_shortOutingThresholdSecondsName] =
                    new System.Windows.Controls.ValidationResult(
                        false,
                        OffloadSettingsResources.DataOptions_InvalidShortOutingThreshold);
            }

            // A single invalid entry makes CanApply false, which blocks Apply and replaces the
            // preview.
            CanApply = ValidationResults.Values.All(x => x.IsValid);

            if (CanApply)
            {
                // The relative pattern is expanded with a null second argument and joined to the
                // root; for example, a root of D:\Offload and an expansion of Car\Run give
                // D:\Offload\Car\Run.
                PreviewPath = Path.Combine(RootOffloadPath, OutingProperties.ExpandPath(RelativeOffloadPath, null));
            }
            else
            {
                // Any invalid entry shows this message in place of the preview, including an
                // invalid threshold on its own.
                PreviewPath = OffloadSettingsResources.NoPreview_RelativeOffloadPathInvalid;
            }
        }

        public ParameterlessCommand BrowseRootOffloadPathCommand { get; }

        /// <summary>
        /// Opens a folder picker rooted at My Computer; the current root is preselected only when
        /// that folder exists, and only an OK result replaces it.
        /// </summary>
        private void BrowseRootOffloadPath()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Properties.Resources.DataOptionsPage_BrowseRootFolder;
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                dialog.ShowNewFolderButton = true;

                if (Directory.Exists(RootOffloadPath))
                {
                    dialog.SelectedPath = RootOffloadPath;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Assigning through the property setter revalidates and marks the change as
                    // unsaved.
                    RootOffloadPath = dialog.SelectedPath;
                }
            }
        }

        public ParameterlessCommand EditRelativeOffloadPathCommand { get; }

        /// <summary>
        /// Opens the relative pattern editor as a modal window owned by the main window, passing it
        /// this view model and the outing properties; the call blocks until that window closes.
        /// </summary>
        private void EditRelativeOffloadPath()
        {
            var vm = new RelativeOffloadLocationViewModel(this, this.m_outingProperties);

            var window = new RelativeOffloadLocationWindow(vm)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            window.ShowDialog();
        }
    }
}
