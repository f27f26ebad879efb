using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    /// <summary>
    /// An item the user may migrate from an earlier version: its name (which names its targets), whether it is to be
    /// migrated (null when a group is partly ticked), the action that places it, and the errors that stop it.
    /// </summary>
    public abstract class MigratableSettingBase : DisposableNotifyPropertyChangedBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> m_errors = new Dictionary<string, List<string>>();
        private string m_name;
        private MigrationAction m_action;
        private bool? m_shouldMigrate = true;

        protected MigratableSettingBase(string name, MigrationAction action, bool canEditAction)
        {
            m_name = name;
            m_action = action;
            CanEditAction = canEditAction;
        }

        public event EventHandler NameChanged;

        public event EventHandler ActionChanged;

        public event EventHandler ShouldMigrateChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Gets or sets the name of the item.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    OnNameChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets how the item is placed in the current version.
        /// </summary>
        public MigrationAction Action
        {
            get { return m_action; }
            set
            {
                if (m_action != value)
                {
                    m_action = value;
                    OnActionChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether the user may change <see cref="Action"/>.
        /// </summary>
        public bool CanEditAction { get; }

        /// <summary>
        /// Gets or sets whether the item is to be migrated; null when only some members of a group are.
        /// </summary>
        public bool? ShouldMigrate
        {
            get { return m_shouldMigrate; }
            set
            {
                if (m_shouldMigrate != value)
                {
                    m_shouldMigrate = value;
                    OnShouldMigrateChanged();
                }
            }
        }

        public bool HasErrors => m_errors.Values.Any(errors => errors.Count > 0);

        public IEnumerable GetErrors(string propertyName)
        {
            return propertyName != null && m_errors.TryGetValue(propertyName, out List<string> errors) ? errors.ToList() : new List<string>();
        }

        /// <summary>
        /// Records an error of a property; an error is recorded once.
        /// </summary>
        public void AddError(string propertyName, string error)
        {
            if (!m_errors.TryGetValue(propertyName, out List<string> errors))
            {
                errors = new List<string>();
                m_errors[propertyName] = errors;
            }

            if (!errors.Contains(error))
            {
                errors.Add(error);
                OnErrorsChanged(propertyName);
            }
        }

        /// <summary>
        /// Removes an error of a property, if it is recorded.
        /// </summary>
        public void RemoveError(string propertyName, string error)
        {
            if (m_errors.TryGetValue(propertyName, out List<string> errors) && errors.Remove(error))
            {
                OnErrorsChanged(propertyName);
            }
        }

        protected virtual void OnNameChanged()
        {
            NameChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(Name));
        }

        protected virtual void OnActionChanged()
        {
            ActionChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(Action));
        }

        protected virtual void OnShouldMigrateChanged()
        {
            ShouldMigrateChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(ShouldMigrate));
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
