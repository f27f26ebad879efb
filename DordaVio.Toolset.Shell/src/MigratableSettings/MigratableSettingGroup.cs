/*
 * Builds one migratable group from one or more source folders and keeps the group's state
 * consistent with its member settings. The constructor scans the folders, merges the files it
 * finds into one MigratableSetting per key, subscribes to each member's events and runs a first
 * validation. Selection flows both ways: setting the group's ShouldMigrate pushes the value to
 * every member, while a member change recomputes the group as true, false or null for a mix. Each
 * change also re-checks that no two selected members share a name, and flags the group when a
 * selected member has errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;

using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    [System.Diagnostics.DebuggerDisplay("{Name}")]
    public class MigratableSettingGroup : MigratableSettingBase
    {
        /// <summary>
        /// True while OnShouldMigrateChanged is pushing the group's value down, so
        /// member_ShouldMigrateChanged does not recompute the group state from a half-updated set
        /// of members.
        /// </summary>
        private bool m_updatingChildSettings;
        private const string s_source = "MigratableSettingGroup";

        public MigratableSettingGroup(string name, string sourceFolderPath, string targetFolderPath, string fileExtension, MigrationAction action, bool canEditAction)
            : this(name, new List<MigratableSettingGroupItem> { new MigratableSettingGroupItem(sourceFolderPath, targetFolderPath, fileExtension) }, action, canEditAction)
        {
        }

        /// <summary>
        /// The field initializer runs before the base constructor, so the list already exists when
        /// the constructor body calls PopulateGroupMembers.
        /// </summary>
        private IList<MigratableSetting> m_members = new List<MigratableSetting>();

        public MigratableSettingGroup(string name, IList<MigratableSettingGroupItem> migrations, MigrationAction action, bool canEditAction)
            : base(name, action, canEditAction)
        {
            if (migrations == null)
            {
                throw new ArgumentNullException("migrations");
            }

            // Members must exist before the handlers below are attached and before OnValidate
            // reads their error state.
            PopulateGroupMembers(migrations, action, canEditAction);

            foreach (var member in Members)
            {
                member.NameChanged += member_NameChanged;
                member.ShouldMigrateChanged += member_ShouldMigrateChanged;
                member.ErrorsChanged += member_ErrorsChanged;
            }

            OnValidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                foreach (var member in Members)
                {
                    member.NameChanged -= member_NameChanged;
                    member.ShouldMigrateChanged -= member_ShouldMigrateChanged;
                    member.ErrorsChanged -= member_ErrorsChanged;
                }
            }

            base.Dispose(disposing);
        }

        public IEnumerable<MigratableSetting> Members
        {
            get { return m_members; }
        }

        /// <summary>
        /// Lists the immediate subfolders of a path. The listed file-system and argument errors are
        /// logged and yield an empty sequence; any other exception is logged and rethrown.
        /// </summary>
        private static IEnumerable<string> GetDirectoryContents(string sourceFolderPath)
        {
            IEnumerable<string> folders = null;
            try
            {
                folders = Directory.EnumerateDirectories(sourceFolderPath, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception exp) when (
                exp is PathTooLongException ||
                exp is SecurityException ||
                exp is UnauthorizedAccessException ||
                exp is DirectoryNotFoundException ||
                exp is IOException ||
                exp is ArgumentException)
            {
                Log.Add(s_source, exp);
            }
            catch (Exception exp)
            {
                Log.Add(s_source, exp);
                throw;
            }

            return folders ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Lists every file with the given extension in the folder and all its subfolders; for
        /// extension txt the pattern is *.txt. Errors are handled as in the folder overload: known
        /// file-system errors give an empty sequence, and others are rethrown after logging.
        /// </summary>
        private static IEnumerable<string> GetDirectoryContents(string sourceFolderPath, string fileExtension)
        {
            IEnumerable<string> files = null;
            try
            {
                // ToList walks the whole tree inside the try, so an error raised partway through
                // the enumeration is caught here rather than in the caller's loop.
                files = Directory.EnumerateFiles(sourceFolderPath, string.Format(CultureInfo.InvariantCulture, "*.{0}", fileExtension), SearchOption.AllDirectories).ToList();
            }
            catch (Exception exp) when (
                exp is PathTooLongException ||
                exp is SecurityException ||
                exp is UnauthorizedAccessException ||
                exp is DirectoryNotFoundException ||
                exp is IOException ||
                exp is ArgumentException)
            {
                Log.Add(s_source, exp);
            }
            catch (Exception exp)
            {
                Log.Add(s_source, exp);
                throw;
            }

            return files ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Collects files into a dictionary keyed by setting name, where each entry holds source
        /// and target path pairs, then turns every entry into one MigratableSetting. With
        /// GroupByDirectory the key is the name of each top-level subfolder, so all matching files
        /// beneath it form one setting. Otherwise the key is each file's name without extension.
        /// </summary>
        private void PopulateGroupMembers(IEnumerable<MigratableSettingGroupItem> migrations, MigrationAction action, bool canEditAction)
        {
            IDictionary<string, IList<Tuple<string, string>>> scriptsToMigrate = new Dictionary<string, IList<Tuple<string, string>>>();
            foreach (var migration in migrations)
            {
                if (migration.GroupByDirectory)
                {
                    var folders = GetDirectoryContents(migration.SourceFolderPath);

                    // Iterate over all directories and determine which scripts to migrate from setup types that have scripts
                    foreach (var folder in folders)
                    {
                        // get the folder name
                        string folderName = Path.GetFileNameWithoutExtension(folder);

                        // look for scripts in folder
                        var scripts = GetDirectoryContents(folder, migration.FileExtension);

                        // Iterate over each script and record which setup type it applies to
                        foreach (var script in scripts)
                        {
                            IList<Tuple<string, string>> scriptLocations;
                            if (scriptsToMigrate.TryGetValue(folderName, out scriptLocations) == false)
                            {
                                scriptLocations = new List<Tuple<string, string>>();
                                scriptsToMigrate[folderName] = scriptLocations;
                            }

                            // The target keeps the file's relative layout by swapping the source
                            // root for the target root. With source C:\A and target C:\B,
                            // C:\A\Setup1\x\s.txt maps to C:\B\Setup1\x\s.txt under key Setup1.
                            scriptLocations.Add(new Tuple<string, string>(script, script.Replace(migration.SourceFolderPath, migration.TargetFolderPath)));
                        }
                    }
                }
                else
                {
                    // look for files
                    var scripts = GetDirectoryContents(migration.SourceFolderPath, migration.FileExtension);

                    // Iterate over each script and record which setup type it applies to
                    foreach (var script in scripts)
                    {
                        var scriptName = Path.GetFileNameWithoutExtension(script);
                        IList<Tuple<string, string>> scriptLocations;
                        if (scriptsToMigrate.TryGetValue(scriptName, out scriptLocations) == false)
                        {
                            scriptLocations = new List<Tuple<string, string>>();
                            scriptsToMigrate[scriptName] = scriptLocations;
                        }

                        // Here the target drops any subfolder, so C:\A\sub\s.txt maps to
                        // C:\B\s.txt. Files named s.txt in different subfolders share the key s.
                        scriptLocations.Add(new Tuple<string, string>(script, Path.Combine(migration.TargetFolderPath, Path.GetFileName(script))));
                    }
                }
            }

            // Iterate and create a member object for each script to prompt the users to
            // migrate and determine target script name
            foreach (var script in scriptsToMigrate)
            {
                // The script may appear in more than one folder, record these
                IList<string> sourceFiles = new List<string>();
                IList<string> targetFiles = new List<string>();

                // this is unlikely, but the same script could appear in more than one directory
                // since we are copying from a source to a target, we ALWAYS copy ALL sorces to ALL targets
                foreach (var item in script.Value)
                {
                    // The two lists stay parallel: the target at each index belongs to the source
                    // at that index.
                    sourceFiles.Add(item.Item1);
                    targetFiles.Add(item.Item2);
                }

                // create the object and add it to our list
                m_members.Add(new MigratableSetting(script.Key, sourceFiles, targetFiles, action, canEditAction));
            }
        }

        /// <summary>
        /// Removes a member from the group
        /// </summary>
        /// <param name="member">Member to remove</param>
        protected void RemoveMember(MigratableSetting member)
        {
            // Handlers are detached so the removed member no longer drives the group's validation.
            // OnValidate then drops any group error that came only from it.
            m_members.Remove(member);

            member.NameChanged -= member_NameChanged;
            member.ShouldMigrateChanged -= member_ShouldMigrateChanged;
            member.ErrorsChanged -= member_ErrorsChanged;

            OnValidate();
        }

        /// <summary>
        /// Updates the action of child settings
        /// </summary>
        protected override void OnActionChanged()
        {
            // Every member takes the group's Action before the base class raises the group's own
            // change, so listeners see the members already updated.
            foreach (var member in Members)
            {
                member.Action = Action;
            }

            base.OnActionChanged();
        }

        /// <summary>
        /// Updates the migrate option of child settings
        /// </summary>
        protected override void OnShouldMigrateChanged()
        {
            // A null value means the members are mixed. It comes from member_ShouldMigrateChanged
            // and is not pushed back down, since that would overwrite the individual choices.
            if (ShouldMigrate.HasValue == true)
            {
                m_updatingChildSettings = true;
                var shouldMigrate = ShouldMigrate.Value;
                foreach (var member in Members)
                {
                    member.ShouldMigrate = shouldMigrate;
                }
                m_updatingChildSettings = false;

                // The flag above suppresses the per-member change handler, so the duplicate-name
                // and error checks it would run are done once here instead.
                ValidateUniqueMembers();
                OnValidate();
            }

            base.OnShouldMigrateChanged();
        }

        private void member_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            OnValidate();
        }

        private void member_NameChanged(object sender, EventArgs e)
        {
            ValidateUniqueMembers();
        }

        private void member_ShouldMigrateChanged(object sender, EventArgs e)
        {
            if (m_updatingChildSettings == false)
            {
                // Recomputes the tri-state group value: all members true gives true, all false
                // gives false, and anything else gives null. For example, two selected members and
                // one cleared give null. With no members at all, All returns true and the group
                // becomes true.
                if (Members.All(m => m.ShouldMigrate == true) == true)
                {
                    ShouldMigrate = true;
                }
                else if (Members.All(m => m.ShouldMigrate == false) == true)
                {
                    ShouldMigrate = false;
                }
                else
                {
                    ShouldMigrate = null;
                }

                ValidateUniqueMembers();
                OnValidate();
            }
        }

        /// <summary>
        /// Clears the duplicate-name error from every member, then re-adds it to each selected
        /// member whose name occurs more than once among the selected ones. Grouping by name and
        /// skipping the first item of each group yields only repeated names. Selected names A, A, B
        /// give {A}, so both A members get the error; an unselected member never does.
        /// </summary>
        private void ValidateUniqueMembers()
        {
            // Validate for unique members selected to migrate
            foreach (var member in Members)
            {
                member.RemoveError("Name", MigratableSettingsResources.Error_MemberSettingNameIsNotUnique);
            }

            var selectedMembers = from member in Members where member.ShouldMigrate == true select member;
            var duplicateMembers = from member in selectedMembers group member by member.Name into g from s in g.Skip(1) select s.Name;

            foreach (var member in selectedMembers)
            {
                if (duplicateMembers.Contains(member.Name) == true)
                {
                    member.AddError("Name", MigratableSettingsResources.Error_MemberSettingNameIsNotUnique);
                }
            }
        }

        /// <summary>
        /// Adds an error if any of the child settings have errors
        /// </summary>
        private void OnValidate()
        {
            // Validate against child members
            RemoveError("Name", MigratableSettingsResources.Error_MemberSettingHasError);

            // The group error is removed first and re-added only when needed, so it follows the
            // current member state. Members that are not selected do not count, even if they have
            // errors.
            bool membersHaveError = Members.Any(s => s.ShouldMigrate == true && s.HasErrors == true);
            if (membersHaveError == true)
            {
                AddError("Name", MigratableSettingsResources.Error_MemberSettingHasError);
            }
        }
    }
}
