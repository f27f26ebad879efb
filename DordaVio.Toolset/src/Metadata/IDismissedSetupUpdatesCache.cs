/*
 * Tracks, per setup file path, which metadata and model updates were dismissed or ignored
 * outright, and keeps those entries in step when a setup file is duplicated, renamed, updated or
 * removed.
 */
namespace DordaVio.Toolset.Metadata
{
    public interface IDismissedSetupUpdatesCache
    {
        void DuplicateCachedSetup(string oldSetupFilePath, string newSetupFilePath);
        void DismissMetadataUpdatesForSetup(string setupFilePath, MetadataKey setupKey);
        void DismissModelUpdatesForSetup(string setupFilePath, MetadataKey setupKey);
        void IgnoreAllMetadataUpdatesForSetup(string setupFilePath);
        void IgnoreAllModelUpdatesForSetup(string setupFilePath);
        /// <summary>
        /// Metadata checks take a MetadataKey, while model checks take an AutoCodingKey.
        /// </summary>
        bool IsMetadataUpdateDismissedForSetup(string setupFilePath, MetadataKey metadataKey);
        bool IsModelUpdateDismissedForSetup(string setupFilePath, AutoCodingKey autoCodingKey);
        void UpdateCachedSetup(string setupFilePath, MetadataKey setupKey);
        void RemoveCachedSetup(string setupFilePath);
        void RenameCachedSetup(string oldSetupFilePath, string newSetupFilePath);
    }
}
