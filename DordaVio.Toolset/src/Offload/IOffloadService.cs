/*
 * Declares an offload service that exposes device outings as an observable collection, a service
 * state and the active outing, each with a change event. Each bulk operation (delete all, refresh,
 * cancel offloads, offload all) comes with a Can property and its own change event, letting
 * callers read the Can value before invoking it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace DordaVio.Toolset.Offload
{
    public interface IOffloadService
    {
        ObservableCollection<IOuting> Outings { get; }

        OffloadServiceState State { get; }
        event EventHandler StateChanged;

        bool DeleteAll();
        bool CanDeleteAll { get; }
        event EventHandler CanDeleteAllChanged;

        /// <summary>
        /// Omitting forceFullInformation passes false; RefreshSyncData is a separate refresh entry
        /// point.
        /// </summary>
        void Refresh(bool forceFullInformation = false);
        void RefreshSyncData();
        bool CanRefresh { get; }
        event EventHandler CanRefreshChanged;
        event EventHandler OutingsMarkedForDeletion;

        IOuting ActiveOuting { get; }
        event EventHandler ActiveOutingChanged;

        void CancelOffloads();
        bool CanCancelOffloads { get; }
        event EventHandler CanCancelOffloadsChanged;

        void OffloadAll();
        bool CanOffloadAll { get; }
        event EventHandler CanOffloadAllChanged;

        bool IsScrutineering { get; }

        void StopBackgroundOutingUpdates();
    }
}
