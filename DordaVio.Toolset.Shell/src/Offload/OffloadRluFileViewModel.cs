using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.RemovableStorage;
using DordaVio.Toolset.RemovableStorage.Manager;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// View model for one logging file (.rlu) on a removable storage device in the offload section: its outings
    /// are read from the file in the background and offloaded, deleted or cancelled one by one.
    /// </summary>
    public class OffloadRluFileViewModel
        : OffloadViewModelBase
    {
        private const string s_logSource = "OffloadRluFileViewModel";

        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        private CancellationTokenSource m_refreshCancellation;

        internal OffloadRluFileViewModel(OffloadSectionViewModel parent, RluFile file)
            : base(parent, Path.GetFileName(file.FilePath), file.FilePath)
        {
            File = file;
            BelongsToRemovableDevice = true;
            LastError = file.LastError;

            // A file that could not be opened has no outings to show, only its error.
            DisplayOffloads = file.RemovableStorageFile != null;
            if (file.RemovableStorageFile != null)
            {
                SourceOutings = file.RemovableStorageFile.Outings;
                Refresh();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_refreshCancellation?.Cancel();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the logging file shown.
        /// </summary>
        public RluFile File { get; }

        internal override IEnumerable<IOuting> OffloadableOutings
        {
            get { return Outings.Select(vm => vm.Outing).Where(outing => outing.Status.State == OutingOffloadState.Available || outing.Status.State == OutingOffloadState.Error).ToList(); }
        }

        /// <summary>
        /// Reads the file's outings again, in the background; a refresh still running is cancelled first.
        /// </summary>
        internal override void Refresh()
        {
            RemovableStorageFile storageFile = File.RemovableStorageFile;
            if (storageFile == null)
                return;

            m_refreshCancellation?.Cancel();
            var cancellation = m_refreshCancellation = new CancellationTokenSource();
            LoggerType loggerType = IsScrutineering ? LoggerType.Scrutineering : LoggerType.Standard;
            IsUpdating = true;

            Task.Run(() =>
            {
                string error = null;
                try
                {
                    storageFile.RefreshOutings(loggerType, OffloadOptions, Parent.OffloadSettings, cancellation.Token);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is ObjectDisposedException)
                {
                    Log.Add(s_logSource, ex);
                    error = ex.Message;
                }

                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (ReferenceEquals(cancellation, m_refreshCancellation))
                    {
                        LastError = error;
                        IsUpdating = false;
                    }
                }));
            });
        }

        internal override void OffloadAll(bool checkForMissingSecondaryLoggers)
        {
            IEnumerable<IOuting> outings = OffloadableOutings;
            if (!checkForMissingSecondaryLoggers || OffloadSectionViewModel.CheckForMissingSecondaryLoggers(outings))
            {
                foreach (IOuting outing in outings)
                    outing.BeginOffload();
            }
        }

        internal override void DeleteAll()
        {
            foreach (IOuting outing in Outings.Select(vm => vm.Outing).Where(outing => outing.CanDelete).ToList())
                outing.MarkForDeletion();
        }

        internal override void CancelOffloads()
        {
            foreach (IOuting outing in Outings.Select(vm => vm.Outing).ToList())
                outing.CancelOffload();
        }
    }
}
