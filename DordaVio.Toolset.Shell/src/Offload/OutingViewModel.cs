/*
 * Wraps one outing for display in an offload list and tracks whether it can be opened, deleted and
 * shown, updating these from the outing's events. A change in ShouldShow is pushed into the
 * parent's default collection view through an edit/commit pair, which is why IEditableObject is
 * implemented with empty members. Open launches the file through the shell "open" verb and logs
 * failures.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Security.Permissions;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Offload
{
    public sealed class OutingViewModel
        : DisposableNotifyPropertyChangedBase, IEditableObject
    {
        /// <summary>
        /// Delete must exist before UpdateDeleteCommand runs. Because m_shouldShow starts false, an
        /// outing that should be shown makes the setter edit the parent's collection view during
        /// construction.
        /// </summary>
        public OutingViewModel(IOuting outing, OffloadViewModelBase parent)
        {
            Outing = outing;
            Outing.FilePathChanged += Outing_FilePathChanged;
            Outing.CanDeleteChanged += Outing_CanDeleteChanged;
            Outing.IsActiveChanged += Outing_IsActiveChanged;

            m_parent = parent;

            OffloadOptions = parent.OffloadOptions;
            CanOpen = CalculateCanOpen();

            Delete = new ParameterlessCommand(OnDelete);

            UpdateDeleteCommand();
            UpdateShouldShow();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Outing.FilePathChanged -= Outing_FilePathChanged;
                Outing.CanDeleteChanged -= Outing_CanDeleteChanged;
                Outing.IsActiveChanged -= Outing_IsActiveChanged;
            }
        }

        #region Properties

        public IOuting Outing { get; private set; }

        public bool ShouldShow
        {
            get { return m_shouldShow; }
            private set
            {
                if (value != m_shouldShow)
                {
                    m_shouldShow = value;
                    OnPropertyChanged(s_shouldShowPropertyChangedEventArgs);
                    // EditItem followed by CommitEdit on this item makes the view re-evaluate its
                    // filtering and sorting for it without refreshing the whole view.
                    IEditableCollectionView view = CollectionViewSource.GetDefaultView(m_parent.Outings) as IEditableCollectionView;
                    view.EditItem(this);
                    view.CommitEdit();
                }
            }
        }

        public OffloadOptions OffloadOptions { get; private set; }

        public bool CanOpen { get; private set; }

        public ParameterlessCommand Delete { get; private set; }

        #endregion

        #region Commands

        private void OnDelete()
        {
            Outing.MarkForDeletion();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, UnmanagedCode = true)]
        public void Open()
        {
            Action<string> logOpenError = (message) =>
                {
                    Log.Add(Severity.Error, typeof(OutingViewModel).Name, s_logOpenErrorFormat, Outing.FilePath, message);
                };

            // ErrorDialogParentHandle parents the shell's error dialog to the main window.
            // Disposing the Process releases only the local handle, not the launched application.
            using (Process proc = new Process() { StartInfo = new ProcessStartInfo() { FileName = Outing.FilePath, Verb = s_openVerb, ErrorDialog = true, ErrorDialogParentHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle, UseShellExecute = true } })
            {
                try
                {
                    // Start failures of these three exception types are logged, and any other
                    // exception propagates to the caller.
                    proc.Start();
                }
                catch (ObjectDisposedException e)
                {
                    logOpenError(e.Message);
                }
                catch (InvalidOperationException e)
                {
                    logOpenError(e.Message);
                }
                catch (Win32Exception e)
                {
                    logOpenError(e.Message);
                }
            }
        }

        #endregion

        #region Private message handlers

        internal void UpdateShouldShow()
        {
            // Offloaded, OffloadedNoLongerAvailable and active outings are always shown. Other
            // outings are hidden when they are marked for deletion and the section hides deleted
            // outings, or when they are short and the section hides short ones. For example, an
            // Available, inactive outing marked for deletion with ShowDeletedOutings false is
            // hidden.
            bool shouldShow = (Outing.Status.State == OutingOffloadState.Offloaded ||
                               Outing.Status.State == OutingOffloadState.OffloadedNoLongerAvailable ||
                               Outing.IsActive)
                || ((m_parent.Parent.ShowDeletedOutings || !Outing.IsMarkedForDeletion)
                && (m_parent.Parent.ShowShortOutings || !Outing.IsShort));

            ShouldShow = shouldShow;
        }

        private void Outing_FilePathChanged(object sender, EventArgs e)
        {
            bool canOpen = CalculateCanOpen();
            if (CanOpen != canOpen)
            {
                CanOpen = canOpen;
                OnPropertyChanged(s_canOpenPropertyChangedEventArgs);
            }
        }

        private void Outing_CanDeleteChanged(object sender, EventArgs e)
        {
            UpdateDeleteCommand();
        }

        private void Outing_IsActiveChanged(object sender, EventArgs e)
        {
            UpdateShouldShow();
        }

        #endregion

        /// <summary>
        /// An empty path gives false. Otherwise the result is true only when the file's registered
        /// shell verbs, lowercased, include "open".
        /// </summary>
        private bool CalculateCanOpen()
        {
            if (!String.IsNullOrEmpty(Outing.FilePath))
            {
                ProcessStartInfo info = new ProcessStartInfo(Outing.FilePath);
                return info.Verbs.Select(v => v.ToLowerInvariant()).Contains(s_openVerb);
            }
            return false;
        }

        private void UpdateDeleteCommand()
        {
            Delete.IsExecuteDisabled = !Outing.CanDelete;
        }

        #region IEditableObject Members

        void IEditableObject.BeginEdit()
        {
        }

        void IEditableObject.EndEdit()
        {
        }

        void IEditableObject.CancelEdit()
        {
        }

        #endregion

        private static readonly PropertyChangedEventArgs s_canOpenPropertyChangedEventArgs = new PropertyChangedEventArgs("CanOpen");
        private static readonly PropertyChangedEventArgs s_shouldShowPropertyChangedEventArgs = new PropertyChangedEventArgs("ShouldShow");

        private readonly OffloadViewModelBase m_parent;
        private const string s_openVerb = "open";
        private const string s_logOpenErrorFormat = "Opening outing failed. Target: {0}, Error: {1}";
        private bool m_shouldShow;
    }
}
