using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Shell.Setup.Comparison;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Provides metadata to a particular setup. This interface includes members that are not specific to a setup and will
    /// not be reloaded with the setup.
    /// </summary>
    public interface IOuterSetupViewModel : IDisposable, INotifyPropertyChanged, ITabContent, IUnsavedChanges
    {
        /// <summary>
        /// the auxiliaries supported by the setup being edited.
        /// </summary>
        IEnumerable<SetupAuxiliaryViewModel> Auxiliaries { get; }

        /// <summary>
        /// Determines whether Auxiliaries has more than one item.
        /// </summary>
        bool MultipleAuxiliaries { get; }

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
        /// The tooltip of the device displayed in the 'send setup'
        /// button.
        /// </summary>
        string SendButtonTooltip { get; }

        /// <summary>
        /// The name of the device
        /// </summary>
        string DeviceDisplayName { get; }

        /// <summary>
        /// Determines whether the setup is currently being sent to the device.
        /// </summary>
        bool IsOnDevice { get; }

        /// <summary>
        /// Determines whether the setup is able to be sent to the device.
        /// </summary>
        bool CanSend { get; }

        /// <summary>
        /// Determines whether the setup is able to send its updated values 
        /// to the device.
        /// </summary>
        bool CanSendUpdates { get; }

        /// <summary>
        /// Fired when the property has changed.
        /// </summary>
        event System.EventHandler CanSendUpdatesChanged;

        /// <summary>
        /// Can restore last sent values
        /// </summary>
        bool CanRestoreSentValues { get; }

        /// <summary>
        /// Fired when property has changed
        /// </summary>
        event System.EventHandler CanRestoreSentValuesChanged;

        /// <summary>
        /// Status message (success/failure) for sending the setup to the device.
        /// </summary>
        string SendStatusMessage { get; }

        /// <summary>
        /// Differences between dynamic DataSets on the device
        /// and the project in Toolset.
        /// </summary>
        string DynamicDataSetDifferences { get; }

        /// <summary>
        /// Display dynamic DataSet differences banner?
        /// </summary>
        bool ShowDynamicDataSetDifferencesBanner { get; }

        /// <summary>
        /// Get the root element to display the setup editor UI in.
        /// </summary>
        FrameworkElement SetupEditorUserInterface { get; }

        /// <summary>
        /// The setup title.
        /// This can be overriden by the auxiliary.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// The version of the setup.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// The manufacturer version of the setup.
        /// </summary>
        int ManufacturerVersion { get; }

        /// <summary>
        /// Gets the file path of the currently loaded setup context.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Gets the key of the setup metadata.
        /// </summary>
        MetadataKey Key { get; }

        /// <summary>
        /// Determines whether the setup being is in read only mode.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Generates the report model that represents the current state of this object.
        /// </summary>
        /// <returns>A report model representing the current state of this object.</returns>
        JObject GenerateComparisonReport();

        /// <summary>
        /// Navigate backward in history.
        /// </summary>
        void NavigateBackward();

        /// <summary>
        /// Navigate forward in history.
        /// </summary>
        void NavigateForward();

        /// <summary>
        /// Navigate to a particular uri.
        /// </summary>
        /// <param name="uri">The uri to navigate to.</param>
        void NavigateTo(string uri);

        /// <summary>
        /// Redo last change.
        /// </summary>
        void Redo();

        /// <summary>
        /// Save the file to disk.
        /// </summary>
        void Save();

        /// <summary>
        /// Save the file to a new location.
        /// </summary>
        /// <param name="filePath">The file name to save the setup to.</param>
        /// <param name="saveVersionHistory">true when the setup's version history is to be saved; false otherwise.</param>
        void SaveAs(string filePath, bool saveVersionHistory);

        /// <summary>
        /// Send the setup to a device.
        /// </summary>
        /// <param name="targetAuxiliaries">The ids of the target auxiliaries</param>
        void Send(IList<string> targetAuxiliaries);

        /// <summary>
        /// Send updates
        /// </summary>
        void SendUpdates();

        /// <summary>
        /// Restores a setup to its last sent values on the device.
        /// </summary>
        void RestoreSentValues();

        /// <summary>
        /// Undo last change.
        /// </summary>
        void Undo();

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
