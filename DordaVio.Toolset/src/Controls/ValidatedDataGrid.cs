/*
 * A DataGrid that keeps row validation current: once loaded with item binding-group rules, it
 * validates every realized row whenever its data context raises PropertyChanged, whenever the data
 * context is replaced, and after an items reset. Subscriptions are made in Loaded, moved from the
 * old to the new context on DataContextChanged, and dropped in Unloaded. Validation checks each
 * row container's BindingGroup without writing values back to the source.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DordaVio.Toolset.Controls
{
    public class ValidatedDataGrid : DataGridWithNullAutomationPeer
    {
        public ValidatedDataGrid()
        {
            Loaded += ValidatedDataGrid_Loaded;
            Unloaded += ValidatedDataGrid_Unloaded;
        }
        void ValidatedDataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            DataContextChanged -= ValidatedDataGrid_DataContextChanged;
            DisconnectFromUpdates(DataContext);
        }
        void ValidatedDataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old context first means a replaced view model no longer triggers
            // validation of this grid.
            DisconnectFromUpdates(e.OldValue);
            ConnectToUpdates(e.NewValue);

            RunValidation();
        }
        void ConnectToUpdates(object dataContext)
        {
            INotifyPropertyChanged notifyPropertyChanged = dataContext as INotifyPropertyChanged;

            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged.PropertyChanged += notifyPropertyChanged_PropertyChanged;
            }
        }
        void DisconnectFromUpdates(object dataContext)
        {
            INotifyPropertyChanged notifyPropertyChanged = dataContext as INotifyPropertyChanged;

            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged.PropertyChanged -= notifyPropertyChanged_PropertyChanged;
            }
        }
        void notifyPropertyChanged_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunValidation();
        }
        void ValidatedDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Without item binding-group rules nothing is subscribed and no validation runs.
            if (ItemBindingGroup != null && ItemBindingGroup.ValidationRules.Any())
            {
                // Removing before adding keeps a single subscription each when Loaded fires again,
                // for example after the grid is re-added to the tree.
                DisconnectFromUpdates(DataContext);
                ConnectToUpdates(DataContext);
                DataContextChanged -= ValidatedDataGrid_DataContextChanged;
                DataContextChanged += ValidatedDataGrid_DataContextChanged;

                RunValidation();
            }
        }        
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            base.OnItemsChanged(e);

            // Only a Reset is handled; single adds or removes do not trigger validation here.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                if (ItemBindingGroup != null && ItemBindingGroup.ValidationRules.Any())
                {
                    Dispatcher.BeginInvoke(  //Run after the wpf mechanisms are updated
                        (Action)RunValidation, DispatcherPriority.Background, null);
                }
            }
        }        
        void RunValidation()
        {
            foreach (object item in Items)
            {
                // Rows without a generated container, such as virtualized ones off screen, yield
                // null and are skipped.
                var itemContainer = ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (itemContainer != null && itemContainer.BindingGroup != null)
                {
                    itemContainer.BindingGroup.ValidateWithoutUpdate();
                }
            }
        }
    }
}
