using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Actions.ViewModels;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// The actions of a device, one shown at a time; actions navigate to one another through it (by the action's
    /// type name, optionally followed by '/' and the part of the action to show).
    /// </summary>
    public sealed class ActionsViewerViewModel : DisposableNotifyPropertyChangedBase, IActionNavigator
    {
        private ActionContext m_selectedAction;

        public ActionsViewerViewModel(IEnumerable<Tuple<MetadataAction, Type, AssemblyCustomAttributeInfo>> actions)
        {
            if (actions == null)
            {
                throw new ArgumentNullException(nameof(actions));
            }

            Actions = new ObservableCollection<ActionContext>(actions.Select(a => new ActionContext(a.Item1, a.Item2, a.Item3, this)));
            SelectedAction = Actions.FirstOrDefault();
        }

        public ObservableCollection<ActionContext> Actions { get; }

        public ActionContext SelectedAction
        {
            get { return m_selectedAction; }
            set
            {
                if (m_selectedAction != value)
                {
                    if (m_selectedAction?.ActionViewModel != null)
                    {
                        m_selectedAction.ActionViewModel.IsSelected = false;
                    }

                    m_selectedAction = value;
                    if (m_selectedAction?.ActionViewModel != null)
                    {
                        m_selectedAction.ActionViewModel.IsSelected = true;
                    }

                    OnPropertyChanged(nameof(SelectedAction));
                }
            }
        }

        public void NavigateToAction(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return;
            }

            string[] parts = uri.Split(new[] { '/' }, 2);
            ActionContext target = Actions.FirstOrDefault(a => a.Action != null && a.Action.GetType().Name == parts[0]);
            if (target != null)
            {
                SelectedAction = target;
                if (parts.Length > 1)
                {
                    // The view model exists once the view was made.
                    _ = target.View;
                    target.ActionViewModel?.NavigateToSubElement(parts[1]);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (ActionContext action in Actions)
                {
                    action.Dispose();
                }

                Actions.Clear();
            }
        }
    }
}
