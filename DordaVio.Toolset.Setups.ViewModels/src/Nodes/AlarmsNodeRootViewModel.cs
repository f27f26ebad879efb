/*
 * Backs the alarms node page by wrapping the nearest AlarmsNode ancestor of a setup element. It
 * presents that node's alarms as a prioritizable collection of AlarmViewModel items with a default
 * collection view, and offers add, remove, import and export commands. Navigating to a sub-element
 * either selects the matching alarm and makes it current, or opens the settings panel for an
 * AlarmsSettings element. Selection changes enable or disable the remove and export commands. The
 * static constructor registers the alarm library categories before first use of the type.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Data;
using DordaVio.Toolset.Libraries.View;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;

using Resources = DordaVio.Toolset.Setups.ViewModels.Properties.Resources;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    [DefaultView(typeof(AlarmsNodeView))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class AlarmsNodeRootViewModel : ViewModelBase, IRootViewModel
    {
        #region Fields

        private readonly ICollectionView m_alarmsView;

        private bool m_settingsPanelIsVisible;
        private readonly PropertyChangedEventArgs m_settingsPanelIsVisibleChangedArgs;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static AlarmsNodeRootViewModel()
        {
            SetupElementFactory<Alarm>.RegisterLibraryCategories();
        }

        /// <summary>
        /// Type identifier passed to Node.Alarms.Add for every alarm created by the add command.
        /// </summary>
        private static readonly Guid s_alarmType = new Guid("{7ACC4103-3114-42de-8731-1E733CE8CA57}");

        #endregion

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId="navigator")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="1")]
        public AlarmsNodeRootViewModel(ISetupNavigator navigator, SetupElement element)
            : base(element.GetAncestors(true).OfType<AlarmsNode>().First())
        {
            if (element == null)
                throw new ArgumentNullException("element");

            Node = element.GetAncestors(true).OfType<AlarmsNode>().First();

            // The factory builds an AlarmViewModel for each alarm, and the selector maps a view
            // model back to its model.
            Alarms = new CollectionViewModelWithPrioritization<AlarmsNode, Alarm, AlarmViewModel>
                (Node, Node.Alarms, (node, alarm) => new AlarmViewModel(alarm), viewModel => viewModel.Alarm);
            // The default view over Items is used to move the current item during navigation and
            // to refresh after an import.
            m_alarmsView = CollectionViewSource.GetDefaultView(Alarms.Items);
            // Selection drives the enabled state of the remove and export commands through
            // UpdateCommands.
            Alarms.SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

            m_settingsPanelIsVisibleChangedArgs = CreatePropertyChangedEventArgs(() => SettingsPanelIsVisible);

            AddAlarmCommand        = new ParameterlessCommand(OnAddAlarm);
            RemoveAlarmsCommand    = new ParameterlessCommand(OnRemoveAlarms);
            ImportAlarmCommand     = new ParameterlessCommand(OnImportAlarm);
            ExportAlarmCommand     = new ParameterlessCommand(OnExportAlarm);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is unsubscribed before the collection is disposed and its reference
                // cleared.
                Alarms.SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
                Alarms.Dispose();
                Alarms = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Every state maps to this same view model.
        /// </summary>
        public object GetViewModelForState(object state)
        {
            return this;
        }

        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            var ancestors = element.GetAncestors(true).ToList();
            var alarm = ancestors.OfType<Alarm>().FirstOrDefault();

            // The selection is replaced rather than extended: it is cleared, then the matching
            // view model is added and made current in the view.
            if (alarm != null)
            {
                Alarms.SelectedItems.Clear();
                var alarmViewModel = Alarms.Items.FirstOrDefault(vm => vm.Alarm == alarm);
                Alarms.SelectedItems.Add(alarmViewModel);
                m_alarmsView.MoveCurrentTo(alarmViewModel);
            }
            else if (element is AlarmsSettings)
            {
                SettingsPanelIsVisible = true;
            }

            // Whatever the element, the outputs are this view model labelled with the node's name.
            viewModel = this;
            label = Node.Name;
        }

        public AlarmsNode Node
        {
            get;
            private set;
        }

        public CollectionViewModelWithPrioritization<AlarmsNode, Alarm, AlarmViewModel> Alarms
        {
            get;
            private set;
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCommands();
        }

        public bool SettingsPanelIsVisible
        {
            get { return m_settingsPanelIsVisible; }
            set { Set(m_settingsPanelIsVisibleChangedArgs, ref m_settingsPanelIsVisible, value); }
        }

        #region AddAlarmCommand property ...

        public ParameterlessCommand AddAlarmCommand
        {
            get;
            private set;
        }

        private void OnAddAlarm()
        {
            // The name is generated from the resource prefix and the names of the alarms already
            // present.
            var name = NumberedNameGenerator.Generate(Resources.DefaultAlarmNamePrefix, Node.Alarms.Select(x => x.Name));
            Node.Alarms.Add(name, s_alarmType);
        }

        #endregion

        #region RemoveAlarmsCommand property ...

        public ParameterlessCommand RemoveAlarmsCommand
        {
            get;
            private set;
        }

        private void OnRemoveAlarms()
        {
            // The selection is copied to a list first, because removing alarms may change the
            // selected collection while it is being read.
            Node.Alarms.RemoveAlarms(Alarms.SelectedItems.Select(vm => vm.Alarm).ToList());
        }

        #endregion

        #region ImportAlarmCommand property ...

        public ParameterlessCommand ImportAlarmCommand
        {
            get;
            private set;
        }

        private void OnImportAlarm()
        {
            var window = new LibraryImportWindow(Alarm.LibraryCategory, true);
            window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            window.Title = Resources.ImportAlarmWindowTitle;
            var result = window.ShowDialog();

            // ShowDialog returns bool?; only an explicit true proceeds, so a cancel or a null
            // result imports nothing.
            if (result == true)
            {
                var openedDevices = window.OpenSelectedFiles();
                Node.Alarms.Import(openedDevices);

                // Each file opened for the import is closed once Import has read it.
                foreach (var openedDevice in openedDevices)
                    openedDevice.Close();

                // Refreshing re-applies the view's sorting and filtering so the imported alarms
                // show.
                m_alarmsView.Refresh();
            }
        }

        #endregion

        #region ExportAlarmCommand property ...

        public ParameterlessCommand ExportAlarmCommand
        {
            get;
            private set;
        }

        private void OnExportAlarm()
        {
            // Opens one save dialog per selected alarm, with its name suggested as the file name;
            // cancelling any dialog stops the remaining exports.
            foreach (var alarmView in Alarms.SelectedItems)
            {
                var window = new LibraryExportWindow(Alarm.LibraryCategory);
                window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                window.Title = Resources.ExportAlarmWindowTitle;
                window.FileName = alarmView.Alarm.Name;

                var result = window.ShowDialog();
                if (result != true)
                    break;

                // The file is disposed after each export, before the next dialog opens.
                using (var file = window.OpenFile())
                    alarmView.Alarm.Export(file);
            }
        }

        #endregion

        private void UpdateCommands()
        {
            // With nothing selected, both remove and export are disabled.
            bool alarmIsSelected = Alarms.SelectedItems.Any();
            RemoveAlarmsCommand.IsExecuteDisabled = !alarmIsSelected;
            ExportAlarmCommand.IsExecuteDisabled  = !alarmIsSelected;
        }
    }
}
