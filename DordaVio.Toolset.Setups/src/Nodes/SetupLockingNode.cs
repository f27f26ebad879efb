#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Properties;
using DordaVio.Toolset.Setups.Validators;

#endregion

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///   Implements a setup node that allows to configure the protection level of the protected setup sections.
    /// </summary>
    public class SetupLockingNode : PersistableSetupNode
    {
        /// <summary>
        ///   Gets the collection of user groups of the setup.
        /// </summary>
        public UserGroupCollection UserGroups { get { return s_userGroups.GetValue(this); } }

        /// <summary>
        ///   Gets the configurable locking options of the setup.
        /// </summary>
        public IEnumerable<SetupNodeLockingConfiguration> ConfigurableNodes { get { return m_configurableNodes; } }

        /// <summary>
        ///   Gets the user level options of all nodes.
        /// </summary>
        public IEnumerable<SetupNodeUserLevelOptions> UserLevelConfigurations { get { return m_userLevelConfigurations; } }

        /// <summary>
        ///   Gets a value indicating whether user levels are enabled for this setup.
        /// </summary>
        /// <remarks>
        ///   User levels are enabled for a setup through a particular variant module.
        /// </remarks>
        public bool AreUserLevelsEnabled { get { return m_areUserLevelsEnabled; } }

        /// <summary>
        ///   Gets a value indicating whether user levels are enabled and the current user is the most privileged one.
        /// </summary>
        public bool ShowUserLevels { get { return m_areUserLevelsEnabled && Setup.UserLevel == UserGroup.MostPrivilegedLevel; } }

        /// <summary>
        ///   Gets the ID used in the persistence format to identify the type of the setup node.
        /// </summary>
        protected override Guid NodeType { get { return s_nodeType; } }

        /// <summary>
        ///   Adds the specified locking configuration to the locking node.
        /// </summary>
        /// <param name="configuration"> The locking configuration node that should be added. </param>
        internal void AddLockingConfiguration(SetupNodeLockingConfiguration configuration)
        {
            m_configurableNodes.Add(configuration);
        }

        /// <summary>
        ///   Adds the specified variant specific locking configuration to the locking node.
        /// </summary>
        /// <param name="userLevelConfiguration"> The locking options that should be added. </param>
        internal void AddUserLevelConfigurations(IEnumerable<SetupNodeUserLevelOptions> userLevelConfiguration)
        {
            m_userLevelConfigurations.AddRange(userLevelConfiguration);
        }

        /// <summary>
        ///   Sets whether the user level configuration is enabled.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed"> The least privileged user level allowed to edit the node. </param>
        private void SetCanEditSetupLockingNode(int leastPrivilegedUserLevelAllowed)
        {
            // Only the most privileged user may change who can view or edit this node; anyone else
            // gets NotEditableException.
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            var canEditChanged = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this);
            // Granting edit rights to a level also grants view rights, so the view threshold is
            // raised only when it is below the new edit threshold.
            var canViewChanged = leastPrivilegedUserLevelAllowed > s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this);
            if (!(canEditChanged || canViewChanged))
                return;

            using (Setup.GetUndoToken(SetupsResources.SetupLockingOptionsChangedUndoToken))
            {
                // Both stores happen under one undo token so a single undo reverts the edit and
                // view thresholds together.
                if (canEditChanged)
                    s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed);
                if (canViewChanged)
                    s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed);
            }
        }

        /// <summary>
        ///   Sets whether the user level configuration can be viewed.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed"> The least privileged user level allowed to view the node. </param>
        private void SetCanViewSetupLockingNode(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Revoking edit rights from a level: if that level can currently edit, the edit
            // threshold drops to one below it, so it keeps view access only.
            var canEditChanged = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this);
            var canViewChanged = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this);
            if (!(canEditChanged || canViewChanged))
                return;

            using (Setup.GetUndoToken(SetupsResources.SetupLockingOptionsChangedUndoToken))
            {
                if (canViewChanged)
                    s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed);
                if (canEditChanged)
                    s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
            }
        }

        /// <summary>
        ///   Sets whether the user level configuration can be seen.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed"> The least privileged user level allowed to see the node. </param>
        private void SetCannotViewSetupLockingNode(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Hiding the node from a level removes both view and edit rights for it and every less
            // privileged level, by lowering each threshold to one below that level.
            var canEditChanged = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this);
            var canViewChanged = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this);
            if (!(canEditChanged || canViewChanged))
                return;

            using (Setup.GetUndoToken(SetupsResources.SetupLockingOptionsChangedUndoToken))
            {
                if (canViewChanged)
                    s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                if (canEditChanged)
                    s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
            }
        }

        /// <summary>
        ///   Updates the top-level user level options for the node.
        /// </summary>
        private void OnSetupLockingOptionsUpdated()
        {
            m_setupLockingOptions.RaiseOptionsChanged();
        }

        /// <summary>
        ///   Retrieves the internal options state.
        /// </summary>
        private void ImportSetupLockingOptions(BinaryReader reader, int userLevel)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // Options are imported and exported per level below the most privileged one; the most
            // privileged level always keeps full access and is never stored.
            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");

            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // The version int is read first and rejected when it is newer than the layout this
            // node knows, before any flag is consumed.
            if (reader.ReadInt32() > s_setupLockingOptionsVersion)
                throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);

            // Both flags are read first; edit takes precedence over view, and a level with neither
            // flag is hidden.
            var canEdit = reader.ReadBoolean();
            var canView = reader.ReadBoolean();
            if (canEdit)
                SetCanEditSetupLockingNode(userLevel);
            else if (canView)
                SetCanViewSetupLockingNode(userLevel);
            else
                SetCannotViewSetupLockingNode(userLevel);
        }

        /// <summary>
        ///   Stores the internal options state.
        /// </summary>
        private void ExportSetupLockingOptions(BinaryWriter writer, int userLevel)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");

            // Layout is a version int followed by two booleans (can edit, can view) for the given
            // level; ImportSetupLockingOptions reads the same order.
            writer.Write(s_setupLockingOptionsVersion);
            // Smaller level numbers are more privileged, so a level may edit when the stored
            // threshold is at or above it.
            writer.Write(s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this) >= userLevel);
            writer.Write(s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this) >= userLevel);
        }

        /// <summary>
        ///   Gets the user-visible name of the setup node type.
        /// </summary>
        protected override string GetLocalizedName()
        {
            return NodesResources.SetupLockingNodeName;
        }

        /// <summary>
        ///   Invoked when the setup node has been initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            var userLevel = Setup.UserLevel;

            // A locked setup, a setup without a protection code or one with no configurable nodes
            // never shows this node, whatever the thresholds say.
            if (Setup.IsLocked || SetupPackage.IsNullProtectionCode(Setup.ProtectionCode) || !m_configurableNodes.Any())
                Visibility = SetupNodeVisibility.Hidden;
            else if (userLevel <= s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this))
                Visibility = SetupNodeVisibility.Editable;
            else if (userLevel <= s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this))
                Visibility = SetupNodeVisibility.ReadOnly;
            else
                Visibility = SetupNodeVisibility.Hidden;

            // Only a visible node is enabled, and only an enabled node produces a renderer in
            // GenerateRenderer.
            IsEnabled = (Visibility != SetupNodeVisibility.Hidden);

            // Users who may not manage user levels get the user groups and all per-node user level
            // options locked against change.
            if (!ShowUserLevels)
            {
                s_userGroups.Lock(this);
                foreach (var options in m_userLevelConfigurations)
                    options.Lock();
            }
        }

        /// <summary>
        ///   Implementation of the differences generation.
        /// </summary>
        /// <returns> The renderer instance or <c> null </c>. </returns>
        protected override Renderer GenerateRenderer()
        {
            return IsEnabled ? new SetupLockingNodeRenderer(this) : null;
        }

        private readonly List<SetupNodeLockingConfiguration> m_configurableNodes = new List<SetupNodeLockingConfiguration>();
        private readonly List<SetupNodeUserLevelOptions> m_userLevelConfigurations = new List<SetupNodeUserLevelOptions>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupLockingNode"/> class.
        /// </summary>
        /// <param name="settings">The settings of the variant.</param>
        /// <param name="isFavorite"><see langword="true"/> if this node should be a favorite, otherwise <see langword="false"/>.</param>
        internal SetupLockingNode(SetupLockingVariantSettings settings, bool isFavorite)
        {
            // Starts hidden until OnInitialized works out the visibility from the setup and the
            // stored thresholds.
            Visibility = SetupNodeVisibility.Hidden;
            IsFavorite = isFavorite;
            // This node configures locking of other nodes, so it is itself kept out of the
            // lockable set.
            MarkAsNotLockable();

            // Edit, view and hide options map onto the three setters; the integers 0 and 1 are
            // passed as shown and the hide option has no getter.
            var userLevelOptions = new List<SetupNodeUserLevelOption>
            {
                new SetupNodeUserLevelOption(SetupsResources.CanEditSetupLockingNodeUserLevelOptionName,
                    SetupsResources.CanEditSetupLockingNodeUserLevelOptionDescription,
                    0,
                    () => s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.GetValue(this),
                    userLevel => SetCanEditSetupLockingNode(userLevel)),

                new SetupNodeUserLevelOption(SetupsResources.CanViewSetupLockingNodeUserLevelOptionName,
                    SetupsResources.CanViewSetupLockingNodeUserLevelOptionDescription,
                    1,
                    () => s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.GetValue(this),
                    userLevel => SetCanViewSetupLockingNode(userLevel)),

                new SetupNodeUserLevelOption(SetupsResources.CantViewSetupLockingNodeUserLevelOptionName,
                    SetupsResources.CantViewSetupLockingNodeUserLevelOptionDescription,
                    userLevel => SetCannotViewSetupLockingNode(userLevel))
            };

            m_setupLockingOptions = new SetupNodeUserLevelOptions(SetupsResources.SetupLockingNodeVisibilityOptionsName,
                userLevelOptions,
                s_setupLockingUserLevelOptions,
                (reader, userLevel) => ImportSetupLockingOptions(reader, userLevel),
                (writer, userLevel) => ExportSetupLockingOptions(writer, userLevel));

            RegisterUserLevelOptions(m_setupLockingOptions);

            // Each node owns a fresh, empty user group collection until deserialization fills it.
            s_userGroups.SetValue(this, new UserGroupCollection());

            m_areUserLevelsEnabled = settings.AreUserLevelsEnabled;
        }

        /// <summary>
        ///   Invoked to deserialize state from a persistence store.
        /// </summary>
        protected override void Deserialize(BinaryReader reader)
        {
            // The version leads the stream so a file written by a newer toolset is rejected before
            // any other field is read.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);

            base.Deserialize(reader);

            // User groups are present in every version; streams at version 1 or below end after
            // them and keep the default thresholds.
            s_userGroups.Read(this, reader);

            if (version <= s_setupLockingOptionsVersion)
                return;

            // Version 3 stores the two thresholds directly; version 2 wraps them between extra
            // integers that are read and discarded to keep the stream aligned.
            if (version > 2)
            {
                s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.Read(this, reader);
                s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.Read(this, reader);
            }
            else
            {
                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();

                s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.Read(this, reader);
                s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.Read(this, reader);

                reader.ReadInt32();
                reader.ReadInt32();
            }
        }

        /// <summary>
        ///   Invoked to serialize state into a persistence store.
        /// </summary>
        protected override void Serialize(BinaryWriter writer)
        {
            // The field order here must match what Deserialize reads for the current version.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_userGroups.Write(this, writer);

            s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode.Write(this, writer);
            s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode.Write(this, writer);
        }

        /// <summary>
        ///   Determines whether the given user group collection is valid and reports errors if errors are found.
        /// </summary>
        private sealed class UserGroupValueValidation : ListValidation<UserGroup, SetupLockingNode>
        {
            /// <summary>
            ///   Initializes a new instance of the <see cref="UserGroupValueValidation" /> class.
            /// </summary>
            public UserGroupValueValidation()
            {
                // Group levels must strictly increase through the list and names must be unique,
                // so the list order matches the privilege order.
                AddValidator(new MonotonicValidator<UserGroup, int, SetupLockingNode>(value => value.Level,
                    MonotonicMode.StrictlyIncreasing, SetupsResources.Error_UserGroupsNotMonotonic));

                AddValidator(new AllUniqueValidator<UserGroup, string, SetupLockingNode>(value => value.Name,
                    SetupsResources.Error_AllUserGroupsMustHaveUniqueNames));

                // Adding a group subscribes one shared handler to its level and name changes so
                // the whole list is revalidated when either changes; a group already tracked is
                // skipped to avoid double subscription.
                AddChangeHandler = (value, node) =>
                {
                    if (ChangeHandlers.ContainsKey(value))
                        return;

                    var handler = new EventHandler((sender, args) => Revalidate(node));
                    value.LevelChanged += handler;
                    value.NameChanged += handler;
                    ChangeHandlers.Add(value, handler);
                };
                // Removing a group unsubscribes the same handler instance that was stored for it;
                // untracked groups are ignored.
                RemoveChangeHandler = (value, node) =>
                {
                    EventHandler handler;
                    if (!ChangeHandlers.TryGetValue(value, out handler))
                        return;

                    value.LevelChanged -= handler;
                    value.NameChanged -= handler;
                    ChangeHandlers.Remove(value);
                };
            }
        }

        private static readonly SmartProperty<UserGroupCollection, SetupLockingNode> s_userGroups;

        private static readonly SmartProperty<int, SetupLockingNode> s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode;
        private static readonly SmartProperty<int, SetupLockingNode> s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode;

        /// <summary>
        /// Version 3 is written by Serialize; version 1 is both the oldest node stream without
        /// thresholds and the version of the per-level options format.
        /// </summary>
        private const int s_currentVersion = 3;
        private const int s_setupLockingOptionsVersion = 1;

        private static readonly Guid s_nodeType = new Guid("{768CE7ED-DB57-48E3-9257-9CA44F47F90C}");
        private static readonly Guid s_setupLockingUserLevelOptions = new Guid("{49B7EAD3-4F32-44DC-A88F-DC35C4668E62}");
        private readonly bool m_areUserLevelsEnabled;
        private readonly SetupNodeUserLevelOptions m_setupLockingOptions;

        static SetupLockingNode()
        {
            s_userGroups = CreateProperty((Expression<Func<SetupLockingNode, UserGroupCollection>>)(node => node.UserGroups),
                new InternalPersistedCollectionData<SetupLockingNode, UserGroupCollection, UserGroup>(new UserGroupValueValidation()));

            // Any change to either threshold notifies the user level options so their displayed
            // state is refreshed.
            s_leastPrivilegedUserLevelAllowedToEditSetupLockingNode = CreateHiddenProperty(new InternalPersistedIntegerData<SetupLockingNode>((node, userLevel) => node.OnSetupLockingOptionsUpdated()));
            s_leastPrivilegedUserLevelAllowedToViewSetupLockingNode = CreateHiddenProperty(new InternalPersistedIntegerData<SetupLockingNode>((node, userLevel) => node.OnSetupLockingOptionsUpdated()));

            LibraryCategories.RegisterCategory(UserGroup.LibraryCategory, SetupsResources.UserGroupLibraryCategory,
                MetadataSpecificApp.LoadImage(typeof(UserGroupFactory).Assembly, "Nodes/Images/UserGroup.png"));
        }
    }
}
