/*
 * View model for the node that owns the lookup tables. It is found as the first LookupTablesNode
 * in the given element's ancestor chain. Its tables are wrapped in a CollectionViewModel that
 * creates a LookupTableViewModel for each one. Commands add tables by generated name, remove the
 * selected tables, import tables from files picked in a library dialog, and export each selected
 * table. Every change to the selection recomputes whether the remove and export commands are
 * enabled. Navigation to a sub-element selects the view model of the table that contains it.
 * Dispose detaches the selection handler and disposes the collection.
 */
namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Data;
    using DordaVio.Toolset.Libraries.View;
    using DordaVio.Toolset.Setups.LookupTables;
    using DordaVio.Toolset.ViewModels;
    using System.IO;
    
    /// <summary>
    /// View model for LookupTablesNode.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [DefaultView(typeof(LookupTablesNodeView))]
    public class LookupTablesNodeRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        /// Default collection view over LookupTables.Items; moving its current item keeps bound
        /// views in step with navigation.
        /// </summary>
        private ICollectionView m_lookupTablesView;

        #region Constructors

        /// <summary>
        /// Initializes the node setup part view. This uses service locator to find the required services.
        /// </summary>
        /// <param name="element">Setup element to visualize.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="1")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId="navigationService")]
        public LookupTablesNodeRootViewModel(ISetupNavigator navigationService, SetupElement element)
            : base(element.GetAncestors(true).OfType<LookupTablesNode>().First())
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // First() throws InvalidOperationException when no LookupTablesNode is found among the
            // element's ancestors.
            Node = element.GetAncestors(true).OfType<LookupTablesNode>().First();

            // The first lambda wraps each table in a new LookupTableViewModel; the second maps a
            // view model back to its table.
            LookupTables = new CollectionViewModel<LookupTablesNode, LookupTable, LookupTableViewModel>(Node, Node.LookupTables, (node, lut) => new LookupTableViewModel(lut), viewModel => viewModel.LookupTable);
            m_lookupTablesView = CollectionViewSource.GetDefaultView(LookupTables.Items);
            // Keeps the enabled state of remove and export in step with the selection; detached
            // again in Dispose.
            LookupTables.SelectedItems.CollectionChanged += new NotifyCollectionChangedEventHandler(SelectedLookupTables_CollectionChanged);

            // Add and import are enabled or disabled once here from IsEditable. Remove and export
            // keep the command's default state until the selection first changes.
            AddLookupTableCommand = new ParameterlessCommand(AddLookupTable) { IsExecuteDisabled = !IsEditable };
            RemoveLookupTablesCommand = new ParameterlessCommand(RemoveLookupTables);
            ImportLookupTablesCommand = new ParameterlessCommand(ImportLookupTables) { IsExecuteDisabled = !IsEditable };
            ExportLookupTablesCommand = new ParameterlessCommand(ExportLookupTables);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static LookupTablesNodeRootViewModel()
        {
            // The static constructor runs once, before the type is first used, so the registration
            // happens before any instance exists.
            SetupElementFactory<LookupTable>.RegisterLibraryCategories();
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Setting LookupTables to null afterwards makes a second Dispose call skip this block.
            if (disposing && LookupTables != null)
            {
                LookupTables.SelectedItems.CollectionChanged -= new NotifyCollectionChangedEventHandler(SelectedLookupTables_CollectionChanged);
                LookupTables.Dispose();
                LookupTables = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the view model corresponding to a specific state.
        /// </summary>
        /// <param name="state">Title of the state to get.</param>
        /// <returns>View model corresponding to the state. Not null.</returns>
        public object GetViewModelForState(object state)
        {
            // The state argument is ignored; every state maps to this same instance.
            return this;
        }

        /// <summary>
        /// Makes sure the sub-items of element are visible in the editor, for example that they are selected.
        /// </summary>
        /// <param name="element">Element whose sub-items to visualize.</param>
        /// <param name="viewModel">View model corresponding to the element. Not null.</param>
        /// <param name="label">Label to display. Not null.</param>
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // FirstOrDefault gives null for an element outside any table; the selection is then
            // left untouched, but viewModel and label are still set.
            LookupTable lut = element.GetAncestors(true).OfType<LookupTable>().FirstOrDefault();
            if (lut != null)
            {
                // Clear followed by Add leaves exactly one selected item; each change raises
                // CollectionChanged, which refreshes the remove and export commands.
                LookupTables.SelectedItems.Clear();
                LookupTableViewModel lutVM = GetViewModelFromModel(lut);
                LookupTables.SelectedItems.Add(lutVM);
                m_lookupTablesView.MoveCurrentTo(lutVM);
            }
            
            viewModel = this;
            label = Node.Name;
        }

        private LookupTableViewModel GetViewModelFromModel(LookupTable lookupTable)
        {
            // Matches wrappers by == on the table and returns null when none wraps it.
            return LookupTables.Items.FirstOrDefault(lutVM => lutVM.LookupTable == lookupTable);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether this may be edited.
        /// </summary>
        public bool IsEditable
        {
            get { return this.Node.Visibility == SetupNodeVisibility.Editable; }
        }

        /// <summary>
        /// Gets the lookup tables node visualized by this view model.
        /// </summary>
        public LookupTablesNode Node { get; private set; }

        /// <summary>
        /// Gets LookupTableViewModels.
        /// </summary>
        public CollectionViewModel<LookupTablesNode, LookupTable, LookupTableViewModel> LookupTables { get; private set; }

        #endregion

        #region Commands

        void SelectedLookupTables_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateCanRemove();
            this.UpdateCanExport();
        }

        /// <summary>
        /// Gets command for adding a look up table.
        /// </summary>
        public ParameterlessCommand AddLookupTableCommand { get; private set; }

        private void AddLookupTable()
        {
            // The generator receives the default prefix and the names of all current tables.
            string newLookupTableName = NumberedNameGenerator.Generate(
                LookupTablesResources.LookupTableDefaultNamePrefix,
                Node.LookupTables.Select(x => x.Name));
            // The table is added to the model collection, not to the view-model list.
            Node.LookupTables.Add(newLookupTableName);
        }

        /// <summary>
        /// Gets command for removing look up tables.
        /// </summary>
        public ParameterlessCommand RemoveLookupTablesCommand { get; private set; }

        private void RemoveLookupTables()
        {
            // ToList takes a snapshot of the tables before removal, so SelectedItems is not
            // enumerated while the removal may change it.
            Node.LookupTables.RemoveLookupTables(this.LookupTables.SelectedItems.Select(vm => vm.LookupTable).ToList());
        }

        private void UpdateCanRemove()
        {
            // Disabled when the node is not editable or nothing is selected.
            RemoveLookupTablesCommand.IsExecuteDisabled = !IsEditable || !this.LookupTables.SelectedItems.Any();
        }

        /// <summary>
        /// Gets command for importing look up tables.
        /// </summary>
        public ParameterlessCommand ImportLookupTablesCommand { get; private set; }

        private void ImportLookupTables()
        {
            LibraryImportWindow dialog = new LibraryImportWindow(LookupTable.LibraryCategory, true);
            dialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            dialog.Title = LookupTablesResources.Title_ImportLookupTablesWindow;

            // ShowDialog returns bool?; comparing with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                var readers = dialog.OpenSelectedFiles();
                // All readers go to Import in one call and are closed only after it returns.
                Node.LookupTables.Import(readers);
                foreach (var reader in readers)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Gets command for exporting look up tables.
        /// </summary>
        public ParameterlessCommand ExportLookupTablesCommand { get; private set; }

        private void ExportLookupTables()
        {
            // One dialog is shown for each selected table, with the file name preset to the
            // table's name. Cancelling any dialog ends the loop, so later tables are skipped while
            // earlier ones stay written.
            foreach (LookupTableViewModel lutVM in LookupTables.SelectedItems)
            {
                LibraryExportWindow dialog = new LibraryExportWindow(LookupTable.LibraryCategory);
                dialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                dialog.Title = LookupTablesResources.Title_ExportLookupTablesWindow;
                dialog.FileName = lutVM.LookupTable.Name;
                if (dialog.ShowDialog() != true)
                {
                    break;
                }
                
                // The using block disposes the writer after each table, even if Export throws.
                using (BinaryWriter writer = dialog.OpenFile())
                {
                    lutVM.LookupTable.Export(writer);
                }
            }
        }

        private void UpdateCanExport()
        {
            // Same rule as for removal: export needs an editable node and a non-empty selection.
            ExportLookupTablesCommand.IsExecuteDisabled = !IsEditable || !LookupTables.SelectedItems.Any();
        }

        #endregion
    }
}
