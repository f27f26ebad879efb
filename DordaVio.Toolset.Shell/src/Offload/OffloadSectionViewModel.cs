/*
 * Keeps one sorted list of offloadable items that combines view models for devices reported by the
 * comms manager with view models for RluFile entries found on removable storage devices, and
 * offers section-wide commands that pass each action to the items that accept it. Changes to
 * devices and files arrive as collection-changed events, possibly off the UI thread, and are moved
 * onto the dispatcher captured at construction before the shared list is touched. Each removable
 * storage device is recorded once in a hooked-up list so that its Files events can be detached on
 * reset or dispose. Item view models report selection back here so that one item at a time owns
 * the selected outing.
 */
using Qualefen.Chp.Communication;

using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.RemovableStorage;
using DordaVio.Toolset.RemovableStorage.Manager;
using DordaVio.Toolset.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

using Xceed.Wpf.Toolkit;

using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace DordaVio.Toolset.Shell.Offload
{
	public class OffloadSectionViewModel : DisposableNotifyPropertyChangedBase
	{
		/// <summary>
		/// Dispatcher of the constructing thread; every change to m_offloadableItems and
		/// m_hookedUpRemovableDevices is made on its thread.
		/// </summary>
		private readonly Dispatcher m_dispatcher;
		/// <summary>
		/// Default view of OffloadableItems, sorted by s_connectedDeviceComparer;
		/// RefreshCollectionView asks it to reapply the sort and filtering.
		/// </summary>
		private readonly ICollectionView m_collectionView;
		/// <summary>
		/// Owns its items: each one is disposed when removed, on reset and on Dispose. Dispose sets
		/// this field to null.
		/// </summary>
		private ObservableCollection<OffloadViewModelBase> m_offloadableItems;
		/// <summary>
		/// The item that owns SelectedOuting; compared by reference on removal so that the
		/// selection is cleared when its owner leaves the list.
		/// </summary>
		private OffloadViewModelBase m_selectedOffloadViewModel;
		private OutingViewModel m_selectedOuting;
		private bool m_isSelected;
		private bool m_showShortOutings;
		private bool m_showDeletedOutings;
		private ICommsManager m_commsManager;
		private RemovableStorageManager m_removableStorageManager;
		/// <summary>
		/// Removable devices whose Files.CollectionChanged is subscribed; guards against double
		/// subscription and lets the handlers be detached later without asking the manager.
		/// </summary>
		private readonly List<RemovableStorageDevice> m_hookedUpRemovableDevices = new List<RemovableStorageDevice>();

		/// <summary>
		/// The sort key for the collection view is each item's DisplayName, so device and file
		/// items are mixed in one ordering.
		/// </summary>
		private static readonly NaturalStringComparer<OffloadViewModelBase> s_connectedDeviceComparer = new NaturalStringComparer<OffloadViewModelBase>(vm => vm.DisplayName);
		/// <summary>
		/// Event args are cached in static fields and reused on every raise, so notifying allocates
		/// nothing.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_hasOffloadableItemsChanged = new PropertyChangedEventArgs("HasOffloadableItems");
		private static readonly PropertyChangedEventArgs s_selectedOutingChanged = new PropertyChangedEventArgs("SelectedOuting");
		private static readonly PropertyChangedEventArgs s_showShortOutingsPropertiesChanged = new PropertyChangedEventArgs("ShowShortOutings");
		private static readonly PropertyChangedEventArgs s_showDeletedOutingsPropertiesChanged = new PropertyChangedEventArgs("ShowDeletedOutings");
		private static readonly PropertyChangedEventArgs s_lastErrorPropertiesChanged = new PropertyChangedEventArgs("LastError");

		public OffloadSectionViewModel(ICommsManager commsManager, EthernetService ethernetService, OffloadOptions offloadOptions, IOffloadSettings offloadSettings)
		{
			if (commsManager == null) throw new ArgumentNullException("commsManager");
			if (ethernetService == null) throw new ArgumentNullException("ethernetService");
			if (offloadOptions == null) throw new ArgumentNullException("offloadOptions");
			if (offloadSettings == null) throw new ArgumentNullException("offloadSettings");

			// Captures the calling thread's dispatcher, so this object must be built on the UI
			// thread; otherwise all marshalled work would run on some other dispatcher.
			m_dispatcher = Dispatcher.CurrentDispatcher;

			OffloadSettings = offloadSettings;

			// Initialize commands
			RefreshCommand = new ParameterlessCommand(OnRefreshCommand);
			OffloadAllCommand = new ParameterlessCommand(OnOffloadAllCommand);
			DeleteAllCommand = new ParameterlessCommand(OnDeleteAllCommand);
			CancelOffloadsCommand = new ParameterlessCommand(OnCancelOffloadsCommand);
			ShowSettingsCommand = new ParameterlessCommand(OnShowSettingsCommand);
			ConfigureRluCommand = new ParameterlessCommand(OnConfigureRluCommand);

			// Update ViewModel for the registered Logger Revision
			OffloadOptions = offloadOptions;
			// Subscribe before copying the current values so that a change made in between is
			// still seen; the setters raise notifications only when the value differs.
			OffloadOptions.ShowShortOutingsChanged += OffloadOptions_ShowShortOutingsChanged;
			OffloadOptions.ShowDeletedOutingsChanged += OffloadOptions_ShowDeletedOutingsChanged;

			ShowShortOutings = OffloadOptions.ShowShortOutings;
			ShowDeletedOutings = OffloadOptions.ShowDeletedOutings;

			// Initialize devices and removable storage collections
			m_offloadableItems = new ObservableCollection<OffloadViewModelBase>();
			// This only queues work on the dispatcher, so the devices that are already connected
			// appear after the constructor has returned, not during it.
			AddConnectedDevices(commsManager.ConnectedDevices);

			m_collectionView = CollectionViewSource.GetDefaultView(OffloadableItems);
			// The default view of an ObservableCollection in WPF is a ListCollectionView, which is
			// the type that exposes CustomSort.
			var listCollectionView = (ListCollectionView)m_collectionView;
			listCollectionView.CustomSort = s_connectedDeviceComparer;

			// Subscribe to device list changed events
			m_commsManager = commsManager;
			// Subscribed after the initial add is queued; a device that is also announced by an
			// Add event is de-duplicated by its constructed id.
			m_commsManager.ConnectedDevices.CollectionChanged += m_manager_ConnectedDevices_CollectionChanged;

			// Store ethernet service as it's required to configure individual delete options
			EthernetService = ethernetService;

			// Initialize removable storage 
			m_removableStorageManager = new RemovableStorageManager();
			m_removableStorageManager.Devices.CollectionChanged += m_removableStorageManager_Devices_CollectionChanged;
			m_removableStorageManager.LastErrorChanged += m_removableStorageManager_LastErrorChanged;
			// The constructor runs on the dispatcher thread, so this hooks up the devices and adds
			// their existing files synchronously.
			HookupRemovableStorageDevices(m_removableStorageManager.Devices);

			// Computed before the queued connected devices arrive, so at this point only the
			// presence of removable storage devices can enable Refresh.
			UpdateCommands();
		}

		/// <summary>
		/// Teardown first detaches the file handlers, then the manager, then the comms
		/// subscription, and then disposes the items, so that no handler runs against a
		/// half-cleared state.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (var removableDevice in m_hookedUpRemovableDevices)
				{
					removableDevice.Files.CollectionChanged -= removableDevice_Files_CollectionChanged;
				}

				m_hookedUpRemovableDevices.Clear();

				if (m_removableStorageManager != null)
				{
					m_removableStorageManager.Devices.CollectionChanged -= m_removableStorageManager_Devices_CollectionChanged;
					m_removableStorageManager.LastErrorChanged -= m_removableStorageManager_LastErrorChanged;
					m_removableStorageManager.Dispose();
					m_removableStorageManager = null;
				}

				// The null check on ConnectedDevices allows teardown of a comms manager whose
				// collection is already gone.
				if (m_commsManager != null && m_commsManager.ConnectedDevices != null)
					m_commsManager.ConnectedDevices.CollectionChanged -= m_manager_ConnectedDevices_CollectionChanged;

				if (m_offloadableItems != null)
				{
					// Items are disposed before the list is cleared because this object owns them.
					foreach (var connectedDevice in m_offloadableItems)
					{
						connectedDevice.Dispose();
					}

					m_offloadableItems.Clear();
					m_offloadableItems = null;
				}

				if (OffloadOptions != null)
				{
					OffloadOptions.ShowShortOutingsChanged -= OffloadOptions_ShowShortOutingsChanged;
					OffloadOptions.ShowDeletedOutingsChanged -= OffloadOptions_ShowDeletedOutingsChanged;
				}

				// Explicitly clear the currently selected outing to trigger the hotkeys to be removed from the message manager!
				SelectedOuting = null;
			}
		}

		/// <summary>
		/// The changes to the list are queued on the dispatcher. Command state and the
		/// HasOffloadableItems notification are raised here on the calling thread, from the items
		/// that are present at this moment.
		/// </summary>
		private void m_manager_ConnectedDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// NewItems and OldItems are null-checked because the Add, Remove and Replace
					// cases do not all fill both lists.
					if (e.NewItems != null) AddConnectedDevices(e.NewItems.Cast<IDevice>());
					break;

				case NotifyCollectionChangedAction.Remove:
					if (e.OldItems != null) RemoveConnectedDevices(e.OldItems.Cast<IDevice>());
					break;

				case NotifyCollectionChangedAction.Replace:
					if (e.OldItems != null) RemoveConnectedDevices(e.OldItems.Cast<IDevice>());
					if (e.NewItems != null) AddConnectedDevices(e.NewItems.Cast<IDevice>());
					break;

				// A Reset carries no item lists, so the whole list of offloadable items is rebuilt
				// from both sources.
				case NotifyCollectionChangedAction.Reset:
					// Full refresh!
					ResetOffloadableItems();
					break;

				case NotifyCollectionChangedAction.Move:
					// Collection stays the same, just update commands and UI
					break;

				default:
					// Any action value other than the five that are handled is treated as an error
					// and throws.
					throw new UnexpectedEnumValueException("Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
			}

			UpdateCommands();
			OnPropertyChanged(s_hasOffloadableItemsChanged);
		}

		private void AddConnectedDevices(IEnumerable<IDevice> devices)
		{
			// Queued on the dispatcher so that the collection bound to the UI only changes on its
			// thread; the IsDisposed check covers work that runs after Dispose.
			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
			{
				if (IsDisposed) return;

				foreach (var device in devices)
				{
					// Ensure device is only associated once
					if (!m_offloadableItems.Any(vm => vm.Id == ConstructDeviceId(device)))
						m_offloadableItems.Add(new OffloadDeviceViewModel(this, device, device.Id, ConstructDeviceId(device)));
				}
			});
		}

		private void RemoveConnectedDevices(IEnumerable<IDevice> devices)
		{
			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
			{
				if (IsDisposed) return;

				foreach (var device in devices)
				{
					// Matched by the constructed id rather than by reference, so a different
					// IDevice instance for the same device still finds its view model.
					var offloadableDevice = m_offloadableItems.FirstOrDefault(vm => vm.Id == ConstructDeviceId(device));
					if (offloadableDevice != null)
					{
						m_offloadableItems.Remove(offloadableDevice);

						// Ensure when the device is removed, it is no longer selected!
						if (m_selectedOffloadViewModel == offloadableDevice)
						{
							m_selectedOffloadViewModel = null;
							SelectedOuting = null;
						}

						// Disposed only after it has left the list and the selection, so the UI
						// never binds to a disposed item.
						offloadableDevice.Dispose();
					}
				}
			});
		}

		private void m_removableStorageManager_Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Manager.Devices should ALWAYS be in sync with UI thread, since only add / remove operations affect this collection on the manager side!
			// This is particularly important to ensure the Reset event action works as expected!
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					if (e.NewItems != null) HookupRemovableStorageDevices(e.NewItems.Cast<RemovableStorageDevice>());
					break;

				case NotifyCollectionChangedAction.Remove:
					if (e.OldItems != null) UnhookRemovableStorageDevices(e.OldItems.Cast<RemovableStorageDevice>());
					break;

				case NotifyCollectionChangedAction.Replace:
					if (e.OldItems != null) UnhookRemovableStorageDevices(e.OldItems.Cast<RemovableStorageDevice>());
					if (e.NewItems != null) HookupRemovableStorageDevices(e.NewItems.Cast<RemovableStorageDevice>());
					break;

				case NotifyCollectionChangedAction.Reset:
					// Full refresh!
					ResetOffloadableItems();
					break;

				case NotifyCollectionChangedAction.Move:
					// Collection stays the same, just update commands and UI
					break;

				default:
					throw new UnexpectedEnumValueException("Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
			}

			UpdateCommands();
			OnPropertyChanged(s_hasOffloadableItemsChanged);
		}

		/// <summary>
		/// Passes the manager's error change on as this object's LastError notification and event.
		/// </summary>
		private void m_removableStorageManager_LastErrorChanged(object sender, EventArgs e)
		{
			OnLastErrorChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Re-enters itself through the dispatcher when called off the UI thread, so the list and
		/// m_hookedUpRemovableDevices are only touched on that thread.
		/// </summary>
		private void HookupRemovableStorageDevices(IEnumerable<RemovableStorageDevice> removableDevices)
		{
			// NOTE: Synchronized set of code only - Do NOT include further autonomous arguments or UI command calls in this block!
			if (m_dispatcher.Thread == Thread.CurrentThread)
			{
				foreach (var device in removableDevices)
				{
					// Ensure removable devices are only hooked up once...
					if (m_hookedUpRemovableDevices.Contains(device))
						continue;

					// Store removable device for reset purposes and attach event
					m_hookedUpRemovableDevices.Add(device);
					// Subscribing here and calling AddFiles below covers both the files added
					// later and the files already present.
					device.Files.CollectionChanged += removableDevice_Files_CollectionChanged;

					// Make sure the already existing files are being hooked up as well
					AddFiles(device.Files);
				}
			}
			else
			{
				// Fantastic tooling is teaching an old dog like me new tricks every day!
				if (!IsDisposed) m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => HookupRemovableStorageDevices(removableDevices)));
			}
		}

		private void UnhookRemovableStorageDevices(IEnumerable<RemovableStorageDevice> removableDevices)
		{
			// NOTE: Synchronized set of code only - Do NOT include further autonomous arguments or UI command calls in this block!
			if (m_dispatcher.Thread == Thread.CurrentThread)
			{
				foreach (var device in removableDevices)
				{
					// Ensure removable devices are only un-hooked once...
					if (!m_hookedUpRemovableDevices.Contains(device))
						continue;

					// Store removable device for reset purposes and detach event
					m_hookedUpRemovableDevices.Remove(device);
					device.Files.CollectionChanged -= removableDevice_Files_CollectionChanged;

					// Remove all underlying RLU files from this removable device!
					RemoveFiles(device.Files);
				}
			}
			else
			{
				// Fantastic tooling is teaching an old dog like me new tricks every day!
				if (!IsDisposed) m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => UnhookRemovableStorageDevices(removableDevices)));
			}
		}

		/// <summary>
		/// Files events may come from any thread; off the UI thread, the same handler is queued
		/// with the original sender and args and then takes the switch below.
		/// </summary>
		private void removableDevice_Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Observable Collections on the same thread AND message manager service tampering with content...
			// Attempting to take the simple route (attack the problem with a bazooka).
			if (m_dispatcher.Thread == Thread.CurrentThread)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						if (e.NewItems != null) AddFiles(e.NewItems.Cast<RluFile>());
						break;

					case NotifyCollectionChangedAction.Remove:
						if (e.OldItems != null) RemoveFiles(e.OldItems.Cast<RluFile>());
						break;

					case NotifyCollectionChangedAction.Replace:
						if (e.OldItems != null) RemoveFiles(e.OldItems.Cast<RluFile>());
						if (e.NewItems != null) AddFiles(e.NewItems.Cast<RluFile>());
						break;

					case NotifyCollectionChangedAction.Reset:
						// Remove all instances
						var removableDevice = m_hookedUpRemovableDevices.SingleOrDefault(d => d.Files == sender);
						// A Reset from a device that is no longer hooked up is ignored.
						if (removableDevice == null) break;
						// ToList takes a snapshot of the matching files before RemoveFiles changes
						// m_offloadableItems, so the query is not enumerated while the list is
						// modified.
						var oldFiles = m_offloadableItems.OfType<OffloadRluFileViewModel>().Where(vm => vm.File.Device == removableDevice).Select(vm => vm.File).ToList();
						RemoveFiles(oldFiles);

						// Add all items in the collection
						AddFiles(removableDevice.Files);
						break;

					case NotifyCollectionChangedAction.Move:
						// Collection stays the same, just update commands and UI
						break;

					default:
						throw new UnexpectedEnumValueException("Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
				}
			}
			else
			{
				// Fantastic tooling is teaching an old dog like me new tricks every day!
				if (!IsDisposed) m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => removableDevice_Files_CollectionChanged(sender, e)));
			}
		}

		/// <summary>
		/// Only called on the dispatcher thread. A file's identity is its FilePath, so a second
		/// RluFile with the same path adds nothing.
		/// </summary>
		private void AddFiles(IEnumerable<RluFile> files)
		{
			foreach (var file in files)
			{
				// Ensure device is only associated once
				if (!m_offloadableItems.OfType<OffloadRluFileViewModel>().Any(vm => vm.Id == file.FilePath))
					m_offloadableItems.Add(new OffloadRluFileViewModel(this, file));
			}
		}

		private void RemoveFiles(IEnumerable<RluFile> files)
		{
			foreach (var file in files)
			{
				// The lookup is restricted to file items, so a device id that happens to equal a
				// path is never removed here.
				var viewModel = m_offloadableItems.OfType<OffloadRluFileViewModel>().FirstOrDefault(vm => vm.Id == file.FilePath);
				if (viewModel != null)
				{
					m_offloadableItems.Remove(viewModel);

					// Ensure when the device is removed, it is no longer selected!
					if (m_selectedOffloadViewModel == viewModel)
					{
						m_selectedOffloadViewModel = null;
						SelectedOuting = null;
					}

					viewModel.Dispose();
				}
			}
		}

		/// <summary>
		/// Rebuilds every item from the current state of both sources: it disposes all items,
		/// clears the selection, re-adds the connected devices and hooks up all storage devices
		/// again.
		/// </summary>
		private void ResetOffloadableItems()
		{
			// Never expect connected and removable devices to be being updated from different threads but decided to future proof the event code just in case...
			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
			{
				if (IsDisposed) return;

				foreach (var item in m_offloadableItems)
				{
					item.Dispose();
				}

				m_offloadableItems.Clear();
				m_selectedOffloadViewModel = null;
				SelectedOuting = null;
				// AddConnectedDevices queues another dispatch, so connected devices come back one
				// dispatcher turn after the removable storage files.
				AddConnectedDevices(m_commsManager.ConnectedDevices);
				// Devices are unhooked first so that their files are added back by the hookup below.
				foreach (var removableDevice in m_hookedUpRemovableDevices)
				{
					removableDevice.Files.CollectionChanged -= removableDevice_Files_CollectionChanged;
				}

				m_hookedUpRemovableDevices.Clear();
				// Already on the dispatcher thread, so the hookup and its AddFiles calls run at
				// once.
				HookupRemovableStorageDevices(m_removableStorageManager.Devices);
			});
		}

		/// <summary>
		/// Items other than the newly selected one drop their outing selection; items with HasError
		/// keep theirs. The owner is then recorded and the outing is published.
		/// </summary>
		internal void UpdateSelection(OffloadViewModelBase selectedOffloadViewModel, OutingViewModel outing)
		{
			// Clear all outing selection on OffloadViewModels (typically devices while one has been selected) to ensure only one device can do things at any one time
			foreach (var vm in OffloadableItems.Where(vm => vm != selectedOffloadViewModel && !vm.HasError))
			{
				vm.ClearOutingSelection();
			}

			m_selectedOffloadViewModel = selectedOffloadViewModel;
			SelectedOuting = outing;
		}

		/// <summary>
		/// Clears the selection only if the caller is its current owner, so a stale request from
		/// another item cannot clear someone else's selection.
		/// </summary>
		internal void TryRemoveFromSelection(OffloadViewModelBase selectedOffloadViewModel)
		{
			if (m_selectedOffloadViewModel == selectedOffloadViewModel)
			{
				m_selectedOffloadViewModel = null;
				SelectedOuting = null;
			}
		}

		/// <summary>
		/// Uses the invariant culture so the id does not change with the user's locale settings.
		/// </summary>
		private static string ConstructDeviceId(IDevice device)
		{
			return String.Format(CultureInfo.InvariantCulture, "{0}{1}", device.Key.MetadataName, device.SerialNumber);
		}

		internal void UpdateRemovableStorageDeviceConfigurability(RluFile file)
		{
			m_removableStorageManager.UpdateDeviceIsConfigurable(file);
		}

		internal void RefreshCollectionView()
		{
			m_collectionView.Refresh();
		}

		private void OffloadOptions_ShowDeletedOutingsChanged(object sender, EventArgs e)
		{
			ShowDeletedOutings = OffloadOptions.ShowDeletedOutings;
		}

		private void OffloadOptions_ShowShortOutingsChanged(object sender, EventArgs e)
		{
			ShowShortOutings = OffloadOptions.ShowShortOutings;
		}

		#region Properties

		public EthernetService EthernetService { get; private set; }

		public IOffloadSettings OffloadSettings { get; private set; }

		public OffloadOptions OffloadOptions { get; private set; }

		/// <summary>
		/// Reads the list directly, so it must not be called after Dispose has set the list to
		/// null.
		/// </summary>
		public bool HasOffloadableItems { get { return m_offloadableItems.Any(); } }

		/// <summary>
		/// Private setter: the selection only changes through UpdateSelection,
		/// TryRemoveFromSelection, removals and reset. A reference comparison suppresses repeated
		/// notifications.
		/// </summary>
		public OutingViewModel SelectedOuting
		{
			get { return m_selectedOuting; }
			private set
			{
				if (m_selectedOuting != value)
				{
					m_selectedOuting = value;
					OnPropertyChanged(s_selectedOutingChanged);
				}
			}
		}

		/// <summary>
		/// Raises only IsSelectedChanged, not PropertyChanged.
		/// </summary>
		public bool IsSelected
		{
			get { return m_isSelected; }
			set
			{
				if (m_isSelected != value)
				{
					m_isSelected = value;
					OnIsSelectedChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler IsSelectedChanged;
		protected virtual void OnIsSelectedChanged(EventArgs args)
		{
			var handler = IsSelectedChanged;
			if (handler != null)
				handler(this, args);
		}

		public ObservableCollection<OffloadViewModelBase> OffloadableItems { get { return m_offloadableItems; } }

		public bool ShowDeletedOutings
		{
			get { return m_showDeletedOutings; }
			set
			{
				if (m_showDeletedOutings != value)
				{
					m_showDeletedOutings = value;
					OnShowDeletedOutingsChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ShowDeletedOutingsChanged;
		/// <summary>
		/// PropertyChanged is raised before the ShowDeletedOutingsChanged event.
		/// </summary>
		protected virtual void OnShowDeletedOutingsChanged(EventArgs args)
		{
			OnPropertyChanged(s_showDeletedOutingsPropertiesChanged);

			var handler = ShowDeletedOutingsChanged;
			if (handler != null)
				handler(this, args);
		}

		public bool ShowShortOutings
		{
			get { return m_showShortOutings; }
			set
			{
				if (m_showShortOutings != value)
				{
					m_showShortOutings = value;
					OnShowShortOutingsChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ShowShortOutingsChanged;
		/// <summary>
		/// Same order as for deleted outings: the property notification comes first, then the
		/// event.
		/// </summary>
		protected virtual void OnShowShortOutingsChanged(EventArgs args)
		{
			OnPropertyChanged(s_showShortOutingsPropertiesChanged);

			var handler = ShowShortOutingsChanged;
			if (handler != null)
				handler(this, args);
		}

		/// <summary>
		/// Read live from the storage manager each time; only the notification is forwarded.
		/// </summary>
		public string LastError { get { return m_removableStorageManager.LastError; } }
		public event EventHandler LastErrorChanged;
		protected virtual void OnLastErrorChanged(EventArgs args)
		{
			OnPropertyChanged(s_lastErrorPropertiesChanged);

			var handler = LastErrorChanged;
			if (handler != null)
				handler(this, args);
		}

		#region Section - Refresh

		public ParameterlessCommand RefreshCommand { get; private set; }

		/// <summary>
		/// Removable storage devices rescan their files first, and any file changes arrive through
		/// the Files events; each item is then refreshed only if its own RefreshCommand can
		/// execute.
		/// </summary>
		private void OnRefreshCommand()
		{
			// Refresh removable storage
			foreach (var removableStorageDevice in m_removableStorageManager.Devices)
			{
				removableStorageDevice.RefreshFiles();
			}

			// Delegate refresh to all connected / loaded outings
			foreach (var connectedDevice in m_offloadableItems.Where(connectedDevice => connectedDevice.RefreshCommand.CanExecute(null)))
			{
				connectedDevice.Refresh();
			}
		}

		#endregion

		#region Section - Offload

		public ParameterlessCommand OffloadAllCommand { get; private set; }

		private void OnOffloadAllCommand()
		{
			// ToList fixes the set of items, so the outings that are checked and the items that
			// are offloaded come from the same snapshot.
			var availableDevices = m_offloadableItems.Where(connectedDevice => connectedDevice.OffloadAllCommand.CanExecute(null)).ToList();
			var outings = availableDevices.SelectMany(vm => vm.OffloadableOutings);

			// If missing secondary loggers are found and the user answers No, nothing is
			// offloaded.
			if (CheckForMissingSecondaryLoggers(outings))
			{
				// Delegate offload to all connected / loaded outings
				foreach (var availableDevice in availableDevices)
				{
					availableDevice.OffloadAll(false);
				}
			}
		}

		#endregion

		#region Section - Delete

		public ParameterlessCommand DeleteAllCommand { get; private set; }

		private void OnDeleteAllCommand()
		{
			// Delegate erase to all available connected / loaded outings
			foreach (var connectedDevice in m_offloadableItems.Where(connectedDevice => connectedDevice.DeleteAllCommand.CanExecute(null)))
			{
				connectedDevice.DeleteAll();
			}
		}

		#endregion

		#region Section - Cancel

		public ParameterlessCommand CancelOffloadsCommand { get; private set; }

		private void OnCancelOffloadsCommand()
		{
			// Delegate cancel offloads to all connected / loaded outings
			foreach (var connectedDevice in m_offloadableItems.Where(connectedDevice => connectedDevice.CancelOffloadsCommand.CanExecute(null)))
			{
				connectedDevice.CancelOffloads();
			}
		}

		#endregion

		#region Section - ConfigureRlu

		public ParameterlessCommand ConfigureRluCommand { get; private set; }

		private void OnConfigureRluCommand()
		{
			// The dialog is modal and shares this section's storage manager; its view model and
			// window are disposed when it closes.
			using (var viewModel = new ConfigureRluViewModel(m_removableStorageManager))
			using (var window = new ConfigureRluWindow(viewModel)
			{
				Owner = Application.Current.MainWindow
			})
			{
				window.ShowDialog();
			}
		}

		#endregion

		#region Section Settings

		public ParameterlessCommand ShowSettingsCommand { get; private set; }

		private void OnShowSettingsCommand()
		{
			// The settings dialog edits the same OffloadOptions instance, so changes come back
			// through the ShowShortOutings and ShowDeletedOutings handlers.
			var settingsViewModel = new OffloadSettingsViewModel(OffloadOptions);
			var window = new OffloadSettingsWindow(settingsViewModel)
			{
				Owner = Application.Current.MainWindow,
			};

			window.ShowDialog();
		}

		#endregion

		/// <summary>
		/// Combines the items' commands with AND: a section command is disabled only when the
		/// matching command of every item is disabled. Example: two items, one with offload
		/// disabled and one enabled, give true AND true AND false = false, so Offload All is
		/// enabled. With no items, Offload, Delete and Cancel stay disabled, and Refresh is
		/// disabled only when there is no removable storage device.
		/// </summary>
		internal void UpdateCommands()
		{
			var areAllRefreshCommandsDisabled = !m_removableStorageManager.Devices.Any();
			var areAllOffloadAllCommandsDisabled = true;
			var areAllDeleteAllCommandsDisabled = true;
			var areAllCancelOffloadsCommandsDisabled = true;

			if (m_offloadableItems != null && HasOffloadableItems)
			{
				foreach (var items in m_offloadableItems)
				{
					areAllRefreshCommandsDisabled &= items.RefreshCommand.IsExecuteDisabled;
					areAllOffloadAllCommandsDisabled &= items.OffloadAllCommand.IsExecuteDisabled;
					areAllDeleteAllCommandsDisabled &= items.DeleteAllCommand.IsExecuteDisabled;
					areAllCancelOffloadsCommandsDisabled &= items.CancelOffloadsCommand.IsExecuteDisabled;
				}
			}

			RefreshCommand.IsExecuteDisabled = areAllRefreshCommandsDisabled;
			OffloadAllCommand.IsExecuteDisabled = areAllOffloadAllCommandsDisabled;
			DeleteAllCommand.IsExecuteDisabled = areAllDeleteAllCommandsDisabled;
			CancelOffloadsCommand.IsExecuteDisabled = areAllCancelOffloadsCommandsDisabled;
		}


		/// <summary>
		/// Returns true when no secondary logger is reported missing, or when the user accepts the
		/// warning with Yes.
		/// </summary>
		internal static bool CheckForMissingSecondaryLoggers(IEnumerable<IOuting> outings)
		{
			var offload = true;
			var foundLoggers = new List<String>();

			foreach (var outing in outings)
			{
				// Outings without secondary loggers are skipped without calling their check.
				if (outing.SecondaryLoggers != null)
					foreach (var secondaryLogger in outing.CheckForMissingSecondaryLoggers())
					{
						var formattedString = secondaryLogger.Name + " #" + secondaryLogger.SerialNumber.ToString(CultureInfo.InvariantCulture);
						// Each entry is "Name #Serial"; two outings missing the same logger list
						// it once.
						if (!foundLoggers.Contains(formattedString))
							foundLoggers.Add(formattedString);
					}
			}

			if (foundLoggers.Any())
			{
				// Sorted so the warning lists the loggers in a stable order, joined with CRLF into
				// the resource text.
				foundLoggers.Sort();
				var msgBoxText = string.Format(CultureInfo.CurrentCulture, OffloadResources.Warning_MissingSynchronizedLoggers, string.Join("\r\n", foundLoggers));
				offload = MessageBox.Show(Application.Current.MainWindow, msgBoxText, ApplicationDetails.FullApplicationTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
			}

			return offload;
		}

		#endregion
	}
}
