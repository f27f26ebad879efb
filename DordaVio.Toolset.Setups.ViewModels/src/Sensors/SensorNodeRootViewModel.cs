/*
 * Backs the sensors page of a setup. It wraps the SensorsNode found above a given element and
 * exposes its sensors as a sorted, optionally filtered list of input/sensor pairs. It offers
 * commands to import, export and remove sensors, singly or as a group, through library dialogs.
 * The constructor builds the pair collection and then hooks its selection changes, so every
 * selection change re-evaluates the three Update methods that set the commands' IsExecuteDisabled
 * flags. Each import and export opens a modal window owned by the main application window and
 * reads or writes the chosen file through a reader or writer that is disposed right after use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Input;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Libraries.View;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.ViewModels;
using SelectionMode = System.Windows.Controls.SelectionMode;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Bound to SensorsNodeView through DefaultView; as an IRootViewModel it answers navigation for
    /// the node itself and for any sensor beneath it.
    /// </summary>
    [DefaultView(typeof(SensorsNodeView))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class SensorNodeRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        /// Routed command a view can raise with a SetupElement as its parameter;
        /// NavigateToElementBinding routes it to the navigation service.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "objects of type 'RoutedUICommand' are immutable")]
        public static readonly RoutedUICommand NavigateToElement = new RoutedUICommand();

        /// <summary>
        /// Receives the navigation requests made in OnNavigateToElement.
        /// </summary>
        private readonly INavigationService m_navigationService;
        /// <summary>
        /// The nearest SensorsNode at or above the constructor's element; imports, removals and
        /// resource lookups all go through it.
        /// </summary>
        private readonly SensorsNode m_node;

        /// <summary>
        /// Backing fields for the two button-set flags that ShowImportButtons and ShowExportButtons
        /// switch in opposite directions.
        /// </summary>
        private bool m_importButtonsVisible;
        private bool m_exportButtonsVisible;
        
        /// <summary>
        /// Default WPF view over InputSensorPairs.Items; it holds the custom sort, the optional
        /// protection filter and the current item moved by GetViewModelForSubElement.
        /// </summary>
        private readonly System.ComponentModel.ICollectionView m_inputSensorPairsView;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static SensorNodeRootViewModel()
        {
            // A static constructor runs once before the first instance is created, so the sensor
            // library categories are registered before any import or export window is built.
            SetupElementFactory<Sensor>.RegisterLibraryCategories();
        }

        /// <summary>
        /// Resolves the SensorsNode through GetAncestors(true), which includes the element itself,
        /// then builds the pair list, the binding and the commands; a null navigationService throws
        /// ArgumentNullException.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigationService")]
        public SensorNodeRootViewModel(INavigationService navigationService, SetupElement element)
            : base(element.GetAncestors(true).OfType<SensorsNode>().First())
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            if (navigationService == null)
            {
                throw new ArgumentNullException("navigationService");
            }

            this.m_navigationService = navigationService;
            this.m_node = element.GetAncestors(true).OfType<SensorsNode>().First();

            // Each sensor becomes a pair of sensor, input and setup; the last two lambdas give the
            // sensor and the group of a pair for grouping.
            this.InputSensorPairs
                = new SensorsCollectionViewModel(this.m_node, this.m_node.Sensors,
                    (n, s) => new InputSensorPairViewModel(s, s.Input, s.Setup),
                    p => p.Sensor, p => p.Group);

            // The cast assumes the default view is a ListCollectionView; CustomSort then orders
            // the pairs with InputSensorPairViewModelUIComparer.
            var inputSensorPairsView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.InputSensorPairs.Items);
            ((System.Windows.Data.ListCollectionView)inputSensorPairsView).CustomSort
                = InputSensorPairViewModelUIComparer.Comparer;
            this.m_inputSensorPairsView = inputSensorPairsView;

            // Protected inputs are hidden only when the setup carries a channel protection code
            // and the metadata context refuses protected content for that code; without a code, no
            // filter is set.
            ProtectionCode protectionCode = this.m_node.Setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
            if(protectionCode != null && MetadataContext.Current.ShowProtectedContent(protectionCode.Code) == false)
            {
                this.m_inputSensorPairsView.Filter = input =>
                {
                    InputSensorPairViewModel vm = input as InputSensorPairViewModel;

                    // Pairs without an input stay visible; only pairs whose input is flagged
                    // protected drop out of the view.
                    return vm.Input == null || vm.Input.IsProtected == false;
                };
            }

            // Subscribed once InputSensorPairs exists; Dispose removes this handler before
            // disposing the collection.
            this.InputSensorPairs.SelectedItems.CollectionChanged += SelectedInputSensorPairs_CollectionChanged;
            
            // The view must add this binding to its CommandBindings for NavigateToElement to reach
            // OnNavigateToElement.
            this.NavigateToElementBinding = new CommandBinding(NavigateToElement, this.OnNavigateToElement);

            this.ImportSensorsCommand = new ParameterlessCommand(this.ImportSensors);
            this.ImportSensorGroupCommand = new ParameterlessCommand(this.ImportSensorGroup);
            this.ExportSensorsCommand = new ParameterlessCommand(this.ExportSensors);
            this.ExportSensorGroupCommand = new ParameterlessCommand(this.ExportSensorGroup);
            this.RemoveSensorsCommand = new ParameterlessCommand(this.RemoveSensors);
            this.ShowImportButtonsCommand = new ParameterlessCommand(this.ShowImportButtons);
            this.ShowExportButtonsCommand = new ParameterlessCommand(this.ShowExportButtons);
        }
        /// <summary>
        /// Only when disposing is true does it unhook the selection handler, dispose the pair
        /// collection and clear the property; base.Dispose runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.InputSensorPairs.SelectedItems.CollectionChanged -= SelectedInputSensorPairs_CollectionChanged;
                this.InputSensorPairs.Dispose();
                this.InputSensorPairs = null;
            }

            base.Dispose(disposing);
        }

        public CollectionViewModelWithGrouping<SensorsNode, Sensor,
            InputSensorPairViewModel> InputSensorPairs { get; private set; }

        /// <summary>
        /// Any add, remove or reset in the selection recomputes all three command states, because
        /// each state depends on the whole selection.
        /// </summary>
        void SelectedInputSensorPairs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateCanImport();
            this.UpdateCanExport();
            this.UpdateCanRemove();

        }

        /// <summary>
        /// PropertyChanged is raised only on a real change, so setting the same value twice
        /// notifies once.
        /// </summary>
        public bool ImportButtonsVisible
        {
            get
            {
                return this.m_importButtonsVisible;
            }
            set
            {
                if (value != this.m_importButtonsVisible)
                {
                    this.m_importButtonsVisible = value;

                    this.OnPropertyChanged(() => this.ImportButtonsVisible);
                }
            }
        }

        

        public bool ExportButtonsVisible
        {
            get
            {
                return this.m_exportButtonsVisible;
            }
            set
            {
                if (value != this.m_exportButtonsVisible)
                {
                    this.m_exportButtonsVisible = value;
                    this.OnPropertyChanged(() => this.ExportButtonsVisible);
                }
            }
        }


        #region IRootViewModel Members

        /// <summary>
        /// The whole node is one page, so every navigation state maps to this same instance.
        /// </summary>
        public object GetViewModelForState(object state)
        {
            return this;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            // GetAncestors(true) lets the element be the sensor itself or something under it; the
            // matching pair, if found, becomes the current item of the view.
            Sensor sensor = element.GetAncestors(true).OfType<Sensor>().FirstOrDefault();
            if (sensor != null)
            {
                InputSensorPairViewModel pair = this.InputSensorPairs.Items.FirstOrDefault(p => p.Sensor == sensor);
                this.m_inputSensorPairsView.MoveCurrentTo(pair);
            }

            viewModel = this;
            // The label is always the node name, whatever sub-element was asked for.
            label = this.m_node.Name;
        }

        #endregion

        #region NavigateToElement

        public CommandBinding NavigateToElementBinding { get; private set; }

        void OnNavigateToElement(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter must be a SetupElement; any other type makes the cast throw.
            this.m_navigationService.NavigateTo((SetupElement)e.Parameter);
        }

        #endregion

        #region ImportSensors

        public ParameterlessCommand ImportSensorsCommand { get; private set; }

        /// <summary>
        /// The first selected pair's input categories filter the library window. The chosen file is
        /// then imported for every selected pair that has no sensor or a NullSensor, identified by
        /// its InputKey. An empty selection or a cancelled dialog does nothing.
        /// </summary>
        void ImportSensors()
        {
            InputSensorPairViewModel firstInput = this.InputSensorPairs.SelectedItems.FirstOrDefault();
            if (firstInput != null)
            {
                IEnumerable<Guid> categories = firstInput.Input.Categories;

                LibraryImportWindow window = new LibraryImportWindow(categories);
                window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                window.Title = SensorViewModelResources.Title_ImportSensorWindow;

                if (window.ShowDialog() == true)
                {
                    using (BinaryReader reader = window.OpenSelectedFile())
                    {
                        // ToList evaluates the selection into a fixed key list before
                        // ImportSensors runs.
                        this.m_node.Sensors.ImportSensors(
                            reader,
                            this.InputSensorPairs.SelectedItems
                                .Where(vm => vm.Sensor == null || vm.Sensor is NullSensor)
                                .Select(vm => vm.InputKey)
                                .ToList());
                    }
                }
            }
        }

        void UpdateCanImport()
        {
            bool canImport = true;

            // When the node visibility is not Editable, the flag stays true. The same pattern is
            // used in UpdateCanExport and UpdateCanRemove.
            if (this.m_node.Visibility == SetupNodeVisibility.Editable)
            {
                canImport = this.InputSensorPairs.SelectedItems
                    .Any(p => p.Sensor != null && !(p.Sensor is NullSensor));

                // Trace on an editable node: two empty pairs whose inputs share a TypeName leave
                // canImport false, so the command stays enabled. Any pair with a real sensor, or
                // empty pairs of differing input types, sets canImport to true. An empty selection
                // makes both Any calls false.
                if(!canImport && this.InputSensorPairs.SelectedItems.Any())
                {
                    string inputType = this.InputSensorPairs.SelectedItems.First().Input.TypeName;

                    canImport = this.InputSensorPairs.SelectedItems
                        .Any(p => p.Input.TypeName != inputType);
                }
            }


            // The computed flag is written directly, so true here disables the command.
            this.ImportSensorsCommand.IsExecuteDisabled = canImport;
        }

        #endregion

        #region ImportSensorGroup

        public ParameterlessCommand ImportSensorGroupCommand { get; private set; }

        /// <summary>
        /// After confirmation, ImportSensorGroup reads the file and calls back into
        /// ShowImportGroupWarning with the sensors it imported.
        /// </summary>
        void ImportSensorGroup()
        {
            LibraryImportWindow window = new LibraryImportWindow(SensorsNode.GroupLibraryCategory);
            window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            window.Title = SensorViewModelResources.Title_ImportSensorGroupWindow;

            if (window.ShowDialog() == true)
            {
                using (BinaryReader reader = window.OpenSelectedFile())
                {
                    this.m_node.Sensors
                        .ImportSensorGroup(reader, this.ShowImportGroupWarning);
                }
            }
        }

        /// <summary>
        /// Shows a modal warning listing the imported sensors and returns true only when the dialog
        /// result is true; a null or false result returns false. The dialog is disposed once it
        /// closes.
        /// </summary>
        bool ShowImportGroupWarning(IReadOnlyList<ImportedSensor> importedSensors)
        {
            bool showImportControl = false;

            using (ImportSensorGroupWarningDialog warningDialog = new ImportSensorGroupWarningDialog(
                new ImportSensorGroupWarningViewModel(this.m_node.Setup, importedSensors)))
            {
                warningDialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);

                showImportControl = warningDialog.ShowDialog() ?? false;
            }
            return showImportControl;
        }

        #endregion

        #region ExportSensors

        public ParameterlessCommand ExportSensorsCommand { get; private set; }

        /// <summary>
        /// Opens one export window per selected pair whose Sensor is not null, preset with the
        /// sensor's category and name. The check is only against null, so a NullSensor pair also
        /// gets a window. Cancelling any window ends the loop, so later pairs are not offered.
        /// </summary>
        void ExportSensors()
        {
            foreach (InputSensorPairViewModel vm in this.InputSensorPairs.SelectedItems)
            {
                if (vm.Sensor != null)
                {
                    LibraryExportWindow dialog
                        = new LibraryExportWindow(vm.Sensor.GetCategory());
                    dialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                    dialog.Title = SensorViewModelResources.Title_ExportSensorWindow;
                    dialog.FileName = vm.Sensor.Name;

                    bool? result = dialog.ShowDialog();
                    if (!(result ?? false))
                    {
                        break;
                    }

                    // The file is opened with identifiers for the sensor's output channels, then
                    // the sensor writes itself into it.
                    using (BinaryWriter writer = dialog.OpenFile(this.GetChannelsForSensor(vm.Sensor)))
                    {
                        vm.Sensor.Export(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields one identifier for each output channel key that resolves to a Channel;
        /// keys that resolve to nothing or to another type are skipped. A channel with
        /// Quantity.None is identified by its user unit, any other by its quantity.
        /// </summary>
        IEnumerable<ChannelIdentifier> GetChannelsForSensor(Sensor sensor)
        {
            foreach (ChannelKey channelKey in sensor.GetOutputChannelKeys())
            {
                Channel channel = this.m_node.Setup.ResolveResource(channelKey) as Channel;
                if (channel != null)
                {
                    yield return channel.Quantity == Quantity.None
                        ? new ChannelIdentifier(channel.Name, channel.UserUnit)
                        : new ChannelIdentifier(channel.Name, channel.Quantity);
                }
            }
        }

        void UpdateCanExport()
        {
            bool canExport = true;

            if (this.m_node.Visibility == SetupNodeVisibility.Editable)
            {
                // On an editable node, canExport is true, which disables both export commands,
                // when no selected pair has a real sensor; selecting one pair with a sensor gives
                // false and enables both. A non-editable node keeps true.
                canExport = !this.InputSensorPairs.SelectedItems
                    .Any(p => p.Sensor != null && !(p.Sensor is NullSensor));

            }

            this.ExportSensorsCommand.IsExecuteDisabled = canExport;
            this.ExportSensorGroupCommand.IsExecuteDisabled = canExport;
        }

        #endregion

        #region ExportSensorGroup

        public ParameterlessCommand ExportSensorGroupCommand { get; private set; }

        void ExportSensorGroup()
        {
            // Deferred query, enumerated once by Any and again by ExportSensorGroup.
            IEnumerable<Sensor> exportSensors = this.InputSensorPairs
                .SelectedItems
                .Where(pair => pair.Sensor != null && !(pair.Sensor is NullSensor))
                .Select(s => s.Sensor);

            // The window opens only when at least one selected pair has a sensor that is not a
            // NullSensor.
            if (exportSensors.Any())
            {
                LibraryExportWindow exportWindow
                    = new LibraryExportWindow(SensorsNode.GroupLibraryCategory);
                exportWindow.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);

                exportWindow.Title = SensorViewModelResources.Title_ExportSensorGroupWindow;

                if (exportWindow.ShowDialog() == true)
                {
                    // Unlike the single-sensor export, OpenFile gets no channel identifiers here.
                    using (BinaryWriter writer = exportWindow.OpenFile())
                    {
                        SensorsCollection.ExportSensorGroup(exportSensors, writer);
                    }
                }
            }
        }
        #endregion

        #region RemoveSensors

        public ParameterlessCommand RemoveSensorsCommand { get; private set; }

        void RemoveSensors()
        {
            // Removes the real sensors of the selected pairs as one list; empty and NullSensor
            // pairs are left out, so an all-empty selection passes an empty list.
            this.m_node.Sensors.RemoveSensors(this.InputSensorPairs.SelectedItems
                .Where(vm => vm.Sensor != null && !(vm.Sensor is NullSensor))
                .Select(vm => vm.Sensor)
                .ToList());
        }

        void UpdateCanRemove()
        {
            bool canRemove = true;

            if (this.m_node.Visibility == SetupNodeVisibility.Editable)
            {
                // Same rule as UpdateCanExport: on an editable node the command is enabled only
                // while a real sensor is selected, and a non-editable node keeps it disabled.
                canRemove = !this.InputSensorPairs.SelectedItems
                    .Any(p => p.Sensor != null && !(p.Sensor is NullSensor));

            }

            this.RemoveSensorsCommand.IsExecuteDisabled = canRemove;
        }

        #endregion

        #region ShowImportButtonsCommand

        public ParameterlessCommand ShowImportButtonsCommand { get; private set; }

        void ShowImportButtons()
        {
            // Each setter raises its own PropertyChanged only if its value changes, so the two
            // sets never show at once after either command.
            this.ImportButtonsVisible = true;
            this.ExportButtonsVisible = false;
        }

        #endregion

        #region ShowExportButtonsCommand

        public ParameterlessCommand ShowExportButtonsCommand { get; private set; }

        void ShowExportButtons()
        {
            // Same pairing as ShowImportButtons in reverse: the export set is shown and the import
            // set hidden.
            this.ExportButtonsVisible = true;
            this.ImportButtonsVisible = false;
        }

        #endregion
    }
}
