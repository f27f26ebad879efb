using Newtonsoft.Json.Linq;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A structure of data containing information that will be used to display the top part of a setup comparison.
    /// </summary>
    public interface ISetupComparisonProperties
    {
        /// <summary>
        /// Gets the name of the setup.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the title of the setup.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets a so-called "human-readable" display name for the device.
        /// </summary>
        string Variant { get; }

        /// <summary>
        /// Gets the version number of the source setup.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets the manufacturer's version number.
        /// </summary>
        int ManufacturerVersion { get; }

        /// <summary>
        /// Gets the absolute path to the setup.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Gets the JSON content of the corresponding setup comparison report model.
        /// </summary>
        JObject ReportContent { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is locked.
        /// </summary>
        bool IsLocked { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is lockable and unlocked.
        /// </summary>
        bool IsLockableAndUnlocked { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets a value indicating whether this setup comparison has version history.
        /// </summary>
        bool HasVersionHistory { get; }
    }
}
