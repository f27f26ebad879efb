/*
 * Edits a root and a relative offload path as a WPF view model, checking both on every change and
 * copying them back to the owning settings view model only when Apply runs and both are valid.
 * Each path setter stores the value, reruns Validate and then raises PropertyChanged. Validate
 * fills a per-property dictionary of ValidationResult objects, which the IDataErrorInfo indexer
 * reads for binding error display. It also recomputes CanApply, which raises CanApplyChanged and
 * PropertyChanged, and refreshes PreviewPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;

using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Shell.GlobalSettings.Offload
{
    public class RelativeOffloadLocationViewModel : IDataErrorInfo, INotifyPropertyChanged
    {
        private const string s_relativeOffloadPathPropertyName = "RelativeOffloadPath";
        private const string s_rootOffloadPathPropertyName = "RootOffloadPath";

        #region Construction

        /// <summary>
        /// The setters called below reach the virtual notification methods, so an override in a
        /// subclass runs before that subclass's constructor body.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public RelativeOffloadLocationViewModel(OffloadSettingsViewModel offloadSettingsViewModel, OutingProperties outingProperties)
        {
            if (offloadSettingsViewModel == null)
            {
                throw new ArgumentNullException("offloadSettingsViewModel");
            }

            if (outingProperties == null)
            {
                throw new ArgumentNullException("outingProperties");
            }
            
            m_offloadSettingsViewModel = offloadSettingsViewModel;
            m_outingProperties = outingProperties;
            // The default view of a collection is shared, so other bindings using the default view
            // of the same properties share its current item, sorting and filtering.
            OffloadPathTokens = CollectionViewSource.GetDefaultView(m_outingProperties.Properties);
            // The relative path is assigned first, so a validation triggered here still sees a
            // null root and marks it as empty.
            RelativeOffloadPath = offloadSettingsViewModel.RelativeOffloadPath;
            RootOffloadPath = offloadSettingsViewModel.RootOffloadPath;
            // Needed when both incoming values are null: the setters' equality guards then skip
            // Validate, and the error dictionary and CanApply would stay unset.
            Validate();
        }

        #endregion
        #region Properties

        public string RootOffloadPath
        {
            get
            {
                return m_rootOffloadPath;
            }

            set
            {
                // An equal string (ordinal comparison) skips both validation and notification.
                if (m_rootOffloadPath != value)
                {
                    m_rootOffloadPath = value;
                    Validate();
                    OnPropertyChanged(s_rootOffloadPathPropertyChangedEventArgs);
                }
            }
        }

        public string RelativeOffloadPath
        {
            get
            {
                return m_relativeOffloadPath;
            }

            set
            {
                if (m_relativeOffloadPath != value)
                {
                    m_relativeOffloadPath = value;
                    Validate();
                    OnPropertyChanged(s_relativeOffloadPathPropertyChangedEventArgs);
                }
            }
        }
        
        public string PreviewPath
        {
            get
            {
                return m_previewPath;
            }
            // Only Validate writes this, after every change to either path.
            private set
            {
                if (m_previewPath != value)
                {
                    m_previewPath = value;
                    OnPropertyChanged(s_previewPathPropertyChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs s_previewPathPropertyChangedEventArgs = new PropertyChangedEventArgs("PreviewPath");
        private string m_previewPath;

        private static readonly PropertyChangedEventArgs s_rootOffloadPathPropertyChangedEventArgs = new PropertyChangedEventArgs("RootOffloadPath");
        private string m_rootOffloadPath;

        private static readonly PropertyChangedEventArgs s_relativeOffloadPathPropertyChangedEventArgs = new PropertyChangedEventArgs("RelativeOffloadPath");
        private string m_relativeOffloadPath;

        public ICollectionView OffloadPathTokens
        {
            get;
            private set;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Does nothing while any error remains. The owner receives the root before the relative
        /// path.
        /// </summary>
        public void Apply()
        {
            if (CanApply)
            {
                m_offloadSettingsViewModel.RootOffloadPath = RootOffloadPath;
                m_offloadSettingsViewModel.RelativeOffloadPath = RelativeOffloadPath;
            }
        }

        public bool CanApply
        {
            get
            {
                return m_canApply;
            }

            // A value set from outside lasts only until the next path change, when Validate
            // overwrites it.
            set
            {
                if (m_canApply != value)
                {
                    m_canApply = value;
                    OnCanApplyChanged(EventArgs.Empty);
                    OnPropertyChanged(s_canApplyPropertyChangedEventArgs);
                }
            }
        }
        private bool m_canApply;

        private static readonly PropertyChangedEventArgs s_canApplyPropertyChangedEventArgs = new PropertyChangedEventArgs("CanApply");

        public event EventHandler CanApplyChanged;

        protected virtual void OnCanApplyChanged(EventArgs args)
        {
            if (this.CanApplyChanged != null)
            {
                this.CanApplyChanged(this, args);
            }
        }

        #endregion
        #region Methods

        private void Validate()
        {
            // Stored under the same key the indexer is queried with, so bindings on
            // RelativeOffloadPath show this result.
            m_validationErrors[s_relativeOffloadPathPropertyName] =  OutingProperties.ValidateRelativePath(RelativeOffloadPath);

            var rootPathResult = ValidationResult.ValidResult;
            
            // Root rules in order: null or empty fails, any invalid path character fails, and a
            // path that is not rooted fails. With invalid characters at positions 3 and 7, the
            // message reports 7, because LastIndexOfAny returns the last match.
            if (!String.IsNullOrEmpty(RootOffloadPath))
            {
                char[] invalidPathChars = Path.GetInvalidPathChars();
                int invalidPathCharIndex = RootOffloadPath.LastIndexOfAny(invalidPathChars);

                if (invalidPathCharIndex != -1)
                {
                    rootPathResult = new ValidationResult(false, String.Format(CultureInfo.CurrentCulture, OffloadSettingsResources.RootOffloadPath_InvalidCharacter, invalidPathCharIndex));
                }
                else
                {
                    // Any ArgumentException thrown by IsPathRooted is reported as a generally
                    // invalid path rather than propagating out of a setter.
                    try
                    {
                        if (!Path.IsPathRooted(RootOffloadPath))
                        {
                            rootPathResult = new ValidationResult(false, OffloadSettingsResources.RootOffloadPath_MustNotBeRelative);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Path contains illegal characters.
                        rootPathResult = new ValidationResult(false, OffloadSettingsResources.RootOffloadPath_InvalidPath);
                    }
                }
            }
            else
            {
                rootPathResult = new ValidationResult(false, OffloadSettingsResources.RootOffloadPath_NullOrEmpty);
            }

            m_validationErrors[s_rootOffloadPathPropertyName] = rootPathResult;

            // After the first run both keys are always present, so this is true only when the root
            // and the relative path both passed.
            CanApply = m_validationErrors.Values.All(x => x.IsValid);
            
            if (CanApply)
            {
                // Path.Combine returns the second part alone when it is rooted, so a rooted
                // expansion replaces the root in the preview. For example, root D:\Offload with an
                // expansion of a\b gives D:\Offload\a\b.
                PreviewPath = Path.Combine(RootOffloadPath, OutingProperties.ExpandPath(RelativeOffloadPath, null));
            }
            else
            {
                PreviewPath = "(You need to fix the errors.)";
            }
        }

        #endregion
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, args);
            }
        }

        #endregion
        #region IDataErrorInfo

        public string Error
        {
            get
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string for an unknown property name or a valid entry, and otherwise the
        /// text of the error content. For example, an empty root gives the NullOrEmpty resource
        /// text.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = String.Empty;

                ValidationResult validationResult;
                if (m_validationErrors.TryGetValue(columnName, out validationResult))
                {
                    result = validationResult.IsValid ? String.Empty : validationResult.ErrorContent.ToString();
                }

                return result;
            }
        }

        /// <summary>
        /// Keyed by the two property name constants, and rewritten in full on each Validate.
        /// </summary>
        private readonly IDictionary<string, ValidationResult> m_validationErrors = new Dictionary<string, ValidationResult>();

        #endregion
        #region Private Properties

        /// <summary>
        /// Written only by Apply, so edits here stay local until they are applied.
        /// </summary>
        private readonly OffloadSettingsViewModel m_offloadSettingsViewModel;

        private readonly OutingProperties m_outingProperties;
 
        #endregion
    }
}
