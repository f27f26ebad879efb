using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings
{
    /// <summary>
    /// Abstract base class for settings view models.
    /// </summary>
    public abstract class SettingsViewModelBase : NotifyPropertyChangedBase, IDataErrorInfo
    {
        /// <summary>
        /// Built lazily by SettingsView and then cached for the life of this view model.
        /// </summary>
        private FrameworkElement m_settingsView;
        private readonly string m_displayName;
        private bool m_hasUnsavedChanges;
        private bool m_canApply;
        private bool m_hasErrors;

        /// <summary>
        /// Factory method to create the control for the settings view. This is only invoked on demand during
        /// construction of a global settings task dialog UI.
        /// </summary>
        /// <returns>The newly created settings view.</returns>
        protected abstract System.Windows.FrameworkElement CreateSettingsView();

        /// <summary>
        /// Gets only the current Validation results.
        /// </summary>
        protected IDictionary<string, ValidationResult> ValidationResults { get; } =
            new Dictionary<string, ValidationResult>();

        /// <summary>
        /// Protected constructor to ensure derived classes set properties correctly.
        /// </summary>
        /// <param name="name">The name of this settings view model.</param>
        protected SettingsViewModelBase(string name)
        {
            // Pages start clean and applicable. Both commands start disabled until
            // HasUnsavedChanges first changes.
            m_displayName = name;

            m_canApply = true;

            // Create commands.
            this.ApplyCommand = new ParameterlessCommand(this.Apply) { IsExecuteDisabled = true };
            this.ResetCommand = new ParameterlessCommand(this.Reset) { IsExecuteDisabled = true };
        }

        /// <summary>
        /// Get the title of the settings section. This is displayed in a task dialog.
        /// </summary>
        public string Title
        {
            get
            {
                // A trailing '*' marks unsaved changes. For a page named "Offload" with pending
                // edits, the title reads "Offload*".
                return this.HasUnsavedChanges ? m_displayName + '*' : m_displayName;
            }
        }

        /// <summary>
        /// Get the settings view associated with this view model. It is created on first access.
        /// <seealso cref="CreateSettingsView"/>
        /// </summary>
        public FrameworkElement SettingsView
        {
            get
            {
                return m_settingsView ?? (m_settingsView = CreateSettingsView());
            }
        }

        /// <summary>
        /// Property that allows clients to know if there are unsaved changes to this settings section that they can
        /// Apply.
        /// <seealso cref="HasUnsavedChangesChanged"/>
        /// </summary>
        public bool HasUnsavedChanges
        {
            get { return m_hasUnsavedChanges; }
            protected set
            {
                if (m_hasUnsavedChanges != value)
                {
                    m_hasUnsavedChanges = value;
                    // Raised only on a real change, so subscribers and command states do not churn
                    // on repeated sets.
                    this.OnHasUnsavedChangesChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Event that occurs when the HasUnsavedChanges property changes.
        /// <seealso cref="HasUnsavedChanges"/>
        /// </summary>
        public event System.EventHandler HasUnsavedChangesChanged;

        protected virtual void OnHasUnsavedChangesChanged(EventArgs args)
        {
            if (this.HasUnsavedChangesChanged != null)
            {
                this.HasUnsavedChangesChanged(this, args);
            }

            this.OnPropertyChanged(s_hasUnsavedChangesChangedArgs);
            this.OnPropertyChanged(s_titleChangedArgs);

            // Both commands are refreshed here because Apply needs the page to be dirty and valid,
            // while Reset needs it only to be dirty.
            UpdateCanExecuteApply();
            UpdateCanExecuteReset();
        }

        /// <summary>
        /// Get whether or not the current state of the settings page can be applied.
        /// </summary>
        public bool CanApply
        {
            get
            {
                return m_canApply;
            }
            protected set
            {
                if (m_canApply != value)
                {
                    m_canApply = value;
                    OnCanApplyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Event that occurs when the CanApply property changes.
        /// </summary>
        public event System.EventHandler CanApplyChanged;

        /// <summary>
        /// Raises the CanApplyChanged event.
        /// </summary>
        /// <param name="args">Event arguments.</param>
        protected virtual void OnCanApplyChanged(System.EventArgs args)
        {
            // Raise the event for any subscribers.
            var handler = this.CanApplyChanged;
            if (handler != null)
            {
                handler(this, args);
            }

            // Handle update of any dependencies.
            this.OnPropertyChanged(s_canApplyChangedArgs);
            this.UpdateCanExecuteApply();

            // Reflect the overall state of the error validation results dictionary to the HasErrors property.
            HasErrors = this.ValidationResults.Values.Any(v => !v.IsValid);
        }

        /// <summary>
        /// Perform model-level validation. This is generally used to validate properties
        /// of the model where changing one value can affect the validity of multiple properties.
        /// </summary>
        protected virtual void Validate()
        { }

        /// <summary>
        /// Get whether or not the settings contain errors. If the CanApply
        /// property returns false then this will generally return true,
        /// but may be true for other reasons.
        /// </summary>
        public bool HasErrors
        {
            get { return m_hasErrors; }
            // The public setter lets outside code force the error state, and doing so also raises
            // HasErrorsChanged, which the global settings section relays.
            set
            {
                if (m_hasErrors != value)
                {
                    m_hasErrors = value;
                    this.OnHasErrorsChanged();
                }
            }
        }

        public event EventHandler HasErrorsChanged;

        private void OnHasErrorsChanged()
        {
            if (this.HasErrorsChanged != null)
            {
                this.HasErrorsChanged(this, EventArgs.Empty);
            }
            this.OnPropertyChanged(s_hasErrorsChangedArgs);
        }

        /// <summary>
        /// Get the command used to Apply the settings.
        /// </summary>
        public ParameterlessCommand ApplyCommand { get; private set; }

        /// <summary>
        /// Virtual method used to Apply the settings. Derived classes override this to apply their settings.
        /// </summary>
        public virtual void Apply()
        { }

        /// <summary>
        /// Virtual method used to update the CanExecute value of the Apply command.
        /// Derived implementation may override to create context sensitive behaviour.
        /// </summary>
        protected virtual void UpdateCanExecuteApply()
        {
            this.ApplyCommand.IsExecuteDisabled = !this.HasUnsavedChanges || !this.CanApply;
        }

        /// <summary>
        /// Get the command used to reset the dialog back to the currently saved settings.
        /// </summary>
        public ParameterlessCommand ResetCommand { get; private set; }

        /// <summary>
        /// Virtual method used to Reset the settings. Derived classes override this to reset their settings.
        /// </summary>
        public virtual void Reset()
        {
        }

        private void UpdateCanExecuteReset()
        {
            this.ResetCommand.IsExecuteDisabled = !this.HasUnsavedChanges;
        }

        /// <summary>
        /// Get the Error value for the IDataErrorInfo implementation. This is not applicable so always returns
        /// an empty string.
        /// </summary>
        public string Error
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the <see cref="Error"/> message associated with the property with the name <paramref name="columnName"/>.
        /// </summary>
        /// <param name="columnName">The name of the property to get validation error state for.</param>
        /// <returns>Validation error information associated with the given property if it is not valid;
        /// otherwise an empty string.</returns>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="columnName" /> is null.</exception>
        public string this[string columnName]
        {
            get
            {
                string value = string.Empty;
                ValidationResult validationResult;
                // A null columnName throws from Dictionary.TryGetValue. A property that has never
                // been validated reports no error.
                if (ValidationResults.TryGetValue(columnName, out validationResult))
                {
                    // ErrorContent must not be null for an invalid result, or ToString throws.
                    value = validationResult.IsValid ? string.Empty : validationResult.ErrorContent.ToString();
                }

                return value;
            }
        }

        private static readonly PropertyChangedEventArgs s_hasUnsavedChangesChangedArgs =
            new PropertyChangedEventArgs("HasUnsavedChanges");
        private static readonly PropertyChangedEventArgs s_canApplyChangedArgs =
            new PropertyChangedEventArgs("CanApply");
        private static readonly PropertyChangedEventArgs s_titleChangedArgs =
            new PropertyChangedEventArgs("Title");
        private static readonly PropertyChangedEventArgs s_hasErrorsChangedArgs =
            new PropertyChangedEventArgs("HasErrors");
    }
}
