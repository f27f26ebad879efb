namespace DordaVio.Toolset.Shell.MigratableSettings
{
    /// <summary>
    /// A folder of files to migrate into a group: the files of one extension found under the source folder, each
    /// to the same place under the target folder; grouped by their top folder when <see cref="GroupByDirectory"/>.
    /// </summary>
    public class MigratableSettingGroupItem
    {
        public MigratableSettingGroupItem(string sourceFolderPath, string targetFolderPath, string fileExtension)
            : this(sourceFolderPath, targetFolderPath, fileExtension, false)
        {
        }

        public MigratableSettingGroupItem(string sourceFolderPath, string targetFolderPath, string fileExtension, bool groupByDirectory)
        {
            SourceFolderPath = sourceFolderPath;
            TargetFolderPath = targetFolderPath;
            FileExtension = fileExtension;
            GroupByDirectory = groupByDirectory;
        }

        public string SourceFolderPath { get; }

        public string TargetFolderPath { get; }

        public string FileExtension { get; }

        public bool GroupByDirectory { get; }
    }
}
