using System;
using System.AddIn.Contract;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Shell.Setup.Comparison;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Provides metadata to a particular setup. This interface includes members that are unique to particular setups and support Undo & Redo.
    /// </summary>
    internal interface IInnerSetupViewModel : IMarshalByRefObject, IDisposable
    {
        #region IUnsavedChanges

        /// <summary>
        /// Has the setup got unsaved changes?
        /// The outer setup view model will mutate this out of bounds.
        /// </summary>
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// There are unsaved changes changed..
        /// The outer setup view model will use this.
        /// </summary>
        event EventHandler<EventArgs> HasUnsavedChangesChanged;

        #endregion

        /// <summary>
        /// The version of the setup.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// The manufacturer version of the setup.
        /// </summary>
        int ManufacturerVersion { get; }

        /// <summary>
        /// Does the setup have version history.
        /// </summary>
        bool HasVersionHistory { get; }
        
        /// <summary>
        /// The list of locations in backwards naviation history.
        /// </summary>
        IEnumerable<string> BackwardNavigationItems { get; }

        /// <summary>
        /// The list of locations in forward naviation history.
        /// </summary>
        IEnumerable<string> ForwardNavigationItems { get; }

        /// <summary>
        /// The list of redo items.
        /// </summary>
        IEnumerable<string> RedoItems { get; }

        /// <summary>
        /// The list of undo items.
        /// </summary>
        IEnumerable<string> UndoItems { get; }

        /// <summary>
        /// Status message
        /// </summary>
        string SendStatusMessage { get; }

        /// <summary>
        /// Changed.
        /// </summary>
        event EventHandler<EventArgs> SendStatusMessageChanged;

        /// <summary>
        /// Send the setup to a device.
        /// </summary>
        /// <param name="targetAuxiliaries">The ids of the target auxiliaries</param>
        void Send(IList<string> targetAuxiliaries);

        /// <summary>
        /// Send updated values only to device    
        /// </summary>
        void SendUpdates();

        /// <summary>
        /// Restores a setup to its last sent values on the device.
        /// </summary>
        void RestoreSentValues();

        /// <summary>
        /// The interface for the setup editor.
        /// </summary>
        INativeHandleContract SetupEditorWindowHandle { get; }

        /// <summary>
        /// The setup title.
        /// This can be overriden by the auxiliary.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Fired when the title changes.
        /// </summary>
        event EventHandler<EventArgs> TitleChanged;

        /// <summary>
        /// Save the file to disk.
        /// </summary>
        void Save();

        /// <summary>
        /// Save the file to a new location.
        /// </summary>
        /// <param name="fileName">The file name to save the setup to.</param>
        /// <param name="saveVersionHistory">true when the setup's version history is to be saved; false otherwise.</param>
        void SaveAs(string fileName, bool saveVersionHistory);

        /// <summary>
        /// Navigate backward in history.
        /// </summary>
        void NavigateBackward();

        /// <summary>
        /// 'Can go backward' has changed (bound by auxiliary).
        /// </summary>
        bool CanNavigateBackward { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event EventHandler<EventArgs> CanNavigateBackwardChanged;

        /// <summary>
        /// Navigate forward in history.
        /// </summary>
        void NavigateForward();

        /// <summary>
        /// 'Can go forward' has changed (bound by auxiliary).
        /// </summary>
        bool CanNavigateForward { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event EventHandler<EventArgs> CanNavigateForwardChanged;

        /// <summary>
        /// Undo last change.
        /// </summary>
        void Undo();

        /// <summary>
        /// Can undo last change (bound by auxiliary).
        /// </summary>
        bool CanUndo { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event EventHandler<EventArgs> CanUndoChanged;

        /// <summary>
        /// Redo last change.
        /// </summary>
        void Redo();

        /// <summary>
        /// Can redo last change (bound by auxiliary).
        /// </summary>
        bool CanRedo { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event EventHandler<EventArgs> CanRedoChanged;

        /// <summary>
        /// Can compile the setup (bound by auxiliary).
        /// </summary>
        bool CanCompile { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event EventHandler<EventArgs> CanCompileChanged;

        /// <summary>
        /// Does the device contain dynamic DataSets.
        /// </summary>
        bool HasDynamicDataSets { get; }

        /// <summary>
        /// Differences between dynamic DataSets on the device
        /// and the project in Toolset.
        /// </summary>
        IEnumerable<string> DynamicDataSetDifferences { get; }

        /// <summary>
        /// Display dynamic DataSet differences.
        /// </summary>
        event EventHandler<EventArgs> DynamicDataSetDifferencesChanged;

        /// <summary>
        /// Get the send status of the setup per device.
        /// </summary>
        IDictionary<string, SetupSendStatus> SendStatus { get; }

        /// <summary>
        /// Fired when the send status of the setup has changed.
        /// </summary>
        event EventHandler<EventArgs> SendStatusChanged;

        /// <summary>
        /// Can send updates
        /// </summary>
        bool CanSendUpdates { get; }

        /// <summary>
        /// Can restore sent values
        /// </summary>
        bool CanRestoreSentValues { get; }

        /// <summary>
        /// Fired when Send Updates has changed
        /// </summary>
        event EventHandler<EventArgs> CanRestoreSentValuesChanged;

        /// <summary>
        /// Get the variant applied to the setup, null if no such variant is defined.
        /// </summary>
        string Variant { get; }

        /// <summary>
        /// Variants access variants outside of the setup so need to be manually updated as the setup may not change.
        /// </summary>
        Version VariantVersion { get; }

        /// <summary>
        /// The list of all auxiliaries supported by the setup.
        /// </summary>
        IEnumerable<string> Auxiliaries { get; }

        /// <summary>
        /// The selected auxiliary has changed.
        /// </summary>
        event EventHandler<EventArgs> AuxiliariesChanged;

        /// <summary>
        /// Generates a serialized stream containing the report model representing the current state of the setup.
        /// </summary>
        /// <returns>A stream containing the setup comparison report model.</returns>
        Stream GenerateSerializedComparisonReport();

        /// <summary>
        /// Navigate to a particular uri.
        /// </summary>
        /// <param name="uri">The uri to navigate to.</param>
        void NavigateTo(string uri);

        /// <summary>
        /// Compile the setup
        /// </summary>
        void Compile();

        /// <summary>
        /// Generates a serialized stream containing merge data based on the specified mergeInstructions.
        /// </summary>
        /// <param name="mergeInstructions">The instructions on what nodes to merge.</param>
        /// <returns>A stream containing corresponding merge data.</returns>
        Stream GenerateMergeData(IMergeInstructions mergeInstructions);

        /// <summary>
        /// Merges data into the setup taken from the merge file stream.
        /// </summary>
        /// <param name="mergeInstructions">A stream containing the merge data.</param>
        MergeResult Merge(Stream mergeInstructions);
    }
}
