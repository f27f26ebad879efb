using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    /// <summary>
    /// Represents a setting that can be migrated.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class MigratableSetting : MigratableSettingBase
    {
        // Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MigratableSetting"/> class.
        /// </summary>
        /// <param name="name">The name of this setting.</param>
        /// <param name="sourcePath">The source path of this setting.</param>
        /// <param name="targetPath">The target path for this setting.</param>
        /// <param name="action">The migration action.</param>
        /// <param name="actionIsEditable"><c>true</c> if the <see cref="MigratableSettingBase.Action"/> property can be changed by the user interface, otherwise false.</param>
        public MigratableSetting(string name, string sourcePath, string targetPath, MigrationAction action, bool actionIsEditable)
            : this(name, new List<string>() { sourcePath }, new List<string>() { targetPath }, action, actionIsEditable)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MigratableSetting"/> class.
        /// </summary>
        /// <param name="name">The name of this setting.</param>
        /// <param name="sourcePaths">The source paths of this setting.</param>
        /// <param name="targetPaths">The target paths for this setting.</param>
        /// <param name="action">The migration action.</param>
        /// <param name="actionIsEditable"><c>true</c> if the <see cref="MigratableSettingBase.Action"/> property can be changed by the user interface, otherwise false.</param>
        public MigratableSetting(string name, IList<string> sourcePaths, IList<string> targetPaths, MigrationAction action, bool actionIsEditable)
            : base(name, action, actionIsEditable)
        {
            if (sourcePaths == null)
            {
                throw new ArgumentNullException("sourcePaths");
            }

            if (targetPaths == null)
            {
                throw new ArgumentNullException("targetPaths");
            }

            // The wrappers are views over the caller's lists, so later changes to those lists show
            // through until a rename replaces TargetPaths.
            SourcePaths = new ReadOnlyCollection<string>(sourcePaths);
            TargetPaths = new ReadOnlyCollection<string>(targetPaths);

            OnValidate();
        }

        // Public Properties

        /// <summary>
        /// Gets the source paths of this setting.
        /// </summary>
        /// <value>
        /// The source paths of this setting.
        /// </value>
        public IReadOnlyList<string> SourcePaths { get; private set; }

        /// <summary>
        /// Gets the target paths of this setting.
        /// </summary>
        /// <value>
        /// The target paths of this setting.
        /// </value>
        public IReadOnlyList<string> TargetPaths { get; private set; }

        // Methods
        protected override void OnNameChanged()
        {
            // Null or empty target entries are dropped here, so after a rename TargetPaths can
            // hold fewer entries than SourcePaths and no longer line up with them by index.
            var targetPaths = new List<string>();

            foreach (var item in TargetPaths)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    var targetDir = Path.GetDirectoryName(item);
                    var extension = Path.GetExtension(item);
                    // Only the file name changes: the directory and extension stay. For example,
                    // "C:\cfg\old.xml" with Name "new" becomes "C:\cfg\new.xml". A target with no
                    // extension loses any dot-suffix that was part of the old name.
                    var targetPath = Path.Combine(targetDir, Name + extension);

                    targetPaths.Add(targetPath);
                }
            }

            TargetPaths = targetPaths;

            // The renamed targets may point at files that already exist, so the conflict check
            // must run again before base listeners are told of the rename.
            OnValidate();

            base.OnNameChanged();
        }

        protected override void OnActionChanged()
        {
            base.OnActionChanged();

            OnValidate();
        }

        protected override void OnShouldMigrateChanged()
        {
            base.OnShouldMigrateChanged();

            OnValidate();
        }

        public void OnValidate()
        {
            // The conflict error is cleared first so the check can run any number of times without
            // stacking duplicate errors.
            RemoveError("Name", MigratableSettingsResources.Error_SettingHasConflict);

            // A conflict only exists when the setting is enabled and its action would not
            // overwrite. With Replace or AddOrReplace, existing targets are expected.
            if (ShouldMigrate == true
                && (Action != MigrationAction.Replace && Action != MigrationAction.AddOrReplace)
                && TargetPaths.Any(TargetAlreadyExists))
            {
                AddError("Name", MigratableSettingsResources.Error_SettingHasConflict);
            }
        }

        /// <summary>
        /// A directory at the target path counts as a conflict just as a file does.
        /// </summary>
        private static bool TargetAlreadyExists(string targetPath)
        {
            return Directory.Exists(targetPath) || File.Exists(targetPath);
        }
    }
}
