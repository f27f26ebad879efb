using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Diagnostics;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///     Represents the options for configuring an experiment setup.
    /// </summary>
    public class SetupOptionsNode : PersistableSetupNode
    {
        /// <summary>
        ///     The type of this setup node.
        /// </summary>
        private static readonly Guid s_nodeType = new Guid("{CF11D5E5-B1EF-412F-90F7-C5407D78FB69}");

        /// <summary>
        ///     The <see cref="SetupNodeUserLevelOptions.SettingsType">settings type</see> of the set of
        ///     <see cref="SetupNodeUserLevelOption">user level options</see> for configuring the
        ///     <see cref="ChannelProtectionConfigurability">protection levels of protected channels</see>.
        /// </summary>
        private static readonly Guid s_protectedChannelsUserLevelOptions = new Guid("{F52D65C7-3400-41C8-9ECC-538FBBB22EC2}");

        /// <summary>
        ///     The <see cref="SetupNodeUserLevelOptions.SettingsType">settings type</see> of the set of
        ///     <see cref="SetupNodeUserLevelOption">user level options</see> for configuring the
        ///     <see cref="ManufacturerItemConfigurability">editability</see> and <see cref="ManufacturerItemVisibility">visibility</see>
        ///     of <see cref="ManufacturerItem">manufacturer items</see>.
        /// </summary>
        private static readonly Guid s_manufacturerItemUserLevelOptions = new Guid("{19C00704-72A2-4C63-88CF-E17FCDD95842}");

        /// <summary>
        ///     The current version of the user options format.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        ///     The version of the protected channels options format.
        /// </summary>
        private const int s_channelProtectionOptionsVersion = 1;

        /// <summary>
        ///     The version of the manufacturer's item options format.
        /// </summary>
        private const int s_manufacturerStatusOptionsVersion = 1;

        /// <summary>
        ///     Defines the least privileged <see cref="UserGroup">user level</see> allowed to
        ///     <see cref="ChannelProtectionConfigurability.EditProtection">protect channels</see> via the
        ///     <see cref="Setup">setup</see> user interface.
        /// </summary>
        private static readonly SmartProperty<int, SetupOptionsNode> s_leastPrivilegedUserLevelAllowedToProtectChannels = CreateHiddenProperty<int, SetupOptionsNode>(new InternalPersistedIntegerData<SetupOptionsNode>(
            (node, userLevel) => node.OnChannelProtectionOptionsUpdated()));

        /// <summary>
        ///     Defines the least privileged <see cref="UserGroup">user level</see> allowed to
        ///     <see cref="ChannelProtectionConfigurability.Editable">edit protected channels</see> via the
        ///     <see cref="Setup">setup</see> user interface.
        /// </summary>
        private static readonly SmartProperty<int, SetupOptionsNode> s_leastPrivilegedUserLevelAllowedToEditProtectedChannels =
            CreateHiddenProperty<int, SetupOptionsNode>(new InternalPersistedIntegerData<SetupOptionsNode>((node, userLevel) => node.OnChannelProtectionOptionsUpdated()));

        /// <summary>
        ///     Defines the least privileged <see cref="UserGroup">user level</see> allowed to
        ///     <see cref="ChannelProtectionConfigurability.ReadOnly">view protected channels</see> via the
        ///     <see cref="Setup">setup</see> user interface.
        /// </summary>
        private static readonly SmartProperty<int, SetupOptionsNode> s_leastPrivilegedUserLevelAllowedToViewProtectedChannels =
            CreateHiddenProperty<int, SetupOptionsNode>(new InternalPersistedIntegerData<SetupOptionsNode>((node, userLevel) => node.OnChannelProtectionOptionsUpdated()));

        /// <summary>
        ///     Defines the least privileged <see cref="UserGroup">user level</see> allowed to
        ///     <see cref="ManufacturerItemConfigurability.Editable">edit</see> <see cref="ManufacturerItem">manufacturer items</see> via the
        ///     <see cref="Setup">setup</see> user interface.
        /// </summary>
        private static readonly SmartProperty<int, SetupOptionsNode> s_leastPrivilegedUserLevelAllowedToEditManufacturerItems =
            CreateHiddenProperty<int, SetupOptionsNode>(new InternalPersistedIntegerData<SetupOptionsNode>((node, userLevel) => node.OnManufacturerStatusOptionsUpdated()));

        /// <summary>
        ///     Defines the least privileged <see cref="UserGroup">user level</see> allowed to
        ///     <see cref="ManufacturerItemConfigurability.ReadOnly">view hidden</see> <see cref="ManufacturerItem">manufacturer items</see> via the
        ///     <see cref="Setup">setup</see> user interface.
        /// </summary>
        private static readonly SmartProperty<int, SetupOptionsNode> s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems =
            CreateHiddenProperty<int, SetupOptionsNode>(new InternalPersistedIntegerData<SetupOptionsNode>((node, userLevel) => node.OnManufacturerStatusOptionsUpdated()));

        /// <summary>
        ///     The node options for configuring <see cref="ChannelProtectionConfigurability">channel protection</see>.
        /// </summary>
        private readonly SetupNodeUserLevelOptions m_channelProtectionOptions;

        /// <summary>
        ///     The node options for configuring <see cref="ManufacturerItemConfigurability">manufacturer item status</see>.
        /// </summary>
        private readonly SetupNodeUserLevelOptions m_manufacturerItemOptions;

        /// <summary>
        ///     Initializes a new instance.
        /// </summary>
        internal SetupOptionsNode()
        {
            // The node is hidden from the setup tree and cannot be locked, so these options stay
            // reachable whatever the lock state of the setup.
            Visibility = SetupNodeVisibility.Hidden;
            MarkAsNotLockable();

            // The numbers 0, 1 and 2 give the display order of the options; the last option takes
            // no getter and only pushes the other levels down.
            var protectedChannelsUserLevelOptionList = new List<SetupNodeUserLevelOption>
            {
                new SetupNodeUserLevelOption(SetupsResources.CanProtectChannelsUserLevelOptionName,
                    SetupsResources.CanProtectChannelsUserLevelOptionDescription,
                    0, () => s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this), SetCanProtectChannels),
                new SetupNodeUserLevelOption(SetupsResources.CanEditProtectedChannelsUserLevelOptionName,
                    SetupsResources.CanEditProtectedChannelsUserLevelOptionDescription,
                    1,
                    () => s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this), SetCanEditProtectedChannels),
                new SetupNodeUserLevelOption(SetupsResources.CanViewProtectedChannelStatusUserLevelOptionName,
                    SetupsResources.CanViewProtectedChannelStatusUserLevelOptionDescription,
                    2,
                    () => s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this), SetCanViewProtectedChannels),
                new SetupNodeUserLevelOption(SetupsResources.CantViewProtectedChannelStatusUserLevelOptionName,
                    SetupsResources.CantViewProtectedChannelStatusUserLevelOptionDescription, SetCannotViewProtectedChannels)
            };
            // The settings type Guid identifies this option set when options are exported or
            // imported per user group, so it must stay stable across saved files.
            m_channelProtectionOptions = new SetupNodeUserLevelOptions(SetupsResources.ChannelProtectionOptionsName, protectedChannelsUserLevelOptionList, s_protectedChannelsUserLevelOptions,
                ImportProtectedChannelOptions, ExportProtectedChannelOptions);
            RegisterUserLevelOptions(m_channelProtectionOptions);

            // Editing sits above viewing hidden items, so the edit level is kept no less
            // privileged than the view level by the setters below.
            var manufacturerStatusUserLevelOptionList = new List<SetupNodeUserLevelOption>
            {
                new SetupNodeUserLevelOption(SetupsResources.CanEditManufacturerItemsUserLevelOptionName,
                    SetupsResources.CanEditManufacturerItemsUserLevelOptionDescription,
                    0, () => s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this), SetCanEditManufacturerItems),
                new SetupNodeUserLevelOption(SetupsResources.CanViewHiddenManufacturerItemsUserLevelOptionName,
                    SetupsResources.CanViewHiddenManufacturerItemsUserLevelOptionDescription,
                    1,
                    () => s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this), SetCanViewHiddenManufacturerItems),
                new SetupNodeUserLevelOption(SetupsResources.CantEditManufacturerItemsUserLevelOptionName,
                    SetupsResources.CantEditManufacturerItemsUserLevelOptionDescription,
                    SetCannotEditManufacturerItems)
            };
            m_manufacturerItemOptions = new SetupNodeUserLevelOptions(SetupsResources.ManufacturerItemsOptionsName, manufacturerStatusUserLevelOptionList, s_manufacturerItemUserLevelOptions,
                ImportManufacturerStatusOptions, ExportManufacturerStatusOptions);
            RegisterUserLevelOptions(m_manufacturerItemOptions);
        }

        /// <summary>
        ///     Gets the type of this setup node.
        /// </summary>
        protected override Guid NodeType
        {
            get { return s_nodeType; }
        }

        /// <summary>
        ///     Restores the element's state from a <see cref="BinaryReader" />.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader" /> the element's state should be initialized from.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            // A stream written by a newer format version is rejected before anything is read, so
            // no field is half-applied from an unknown layout.
            if (reader.ReadInt32() > s_currentVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);

            // The base state is read after the version number and before the five levels; this
            // order must match Serialize exactly.
            base.Deserialize(reader);
            s_leastPrivilegedUserLevelAllowedToProtectChannels.Read(this, reader);
            s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.Read(this, reader);
            s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.Read(this, reader);
            s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.Read(this, reader);
            s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.Read(this, reader);
        }

        /// <summary>
        ///     Persists the element's state to a <see cref="BinaryWriter" />.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter" /> the element's state should be persisted to.</param>
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written first so Deserialize can reject newer streams before reading
            // the base state.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            // The five levels are written in a fixed order that Deserialize reads back field by
            // field; adding a field means appending it and raising the version.
            s_leastPrivilegedUserLevelAllowedToProtectChannels.Write(this, writer);
            s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.Write(this, writer);
            s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.Write(this, writer);
            s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.Write(this, writer);
            s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.Write(this, writer);
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to <see cref="ChannelProtectionConfigurability.EditProtection" />
        ///     protected channels.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit channel protections.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCanProtectChannels(int leastPrivilegedUserLevelAllowed)
        {
            // Only the most privileged level may change who can do what, so lower levels cannot
            // widen their own rights.
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Lower numbers are more privileged. Protecting implies editing and viewing, so if the
            // new protect level is less privileged than the edit or view level, those are pulled
            // down to it as well.
            var changesUserLevel = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this);
            // Example: edit level 1, view level 2, new protect level 3 gives edit 3 and view 3.
            var changeUserLevelToEdit = leastPrivilegedUserLevelAllowed > s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this);
            var changeUserLevelToView = leastPrivilegedUserLevelAllowed > s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this);
            if (changesUserLevel || changeUserLevelToEdit || changeUserLevelToView)
            {
                // All changes share one undo token, so a single undo restores the whole consistent
                // set of levels.
                using (Setup.GetUndoToken(SetupsResources.ChannelProtectionOptionsChangedUndoToken))
                {
                    if (changesUserLevel)
                    {
                        s_leastPrivilegedUserLevelAllowedToProtectChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToEdit)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToView)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to <see cref="ChannelProtectionConfigurability.Editable" />
        ///     protected channels.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit channel protections.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCanEditProtectedChannels(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Granting edit at a level not above the protect level would let that level protect
            // too, so the protect level is moved to one more privileged than the new edit level.
            var changeUserLevelToProtect = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this);
            var changesUserLevel = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this);
            var changeUserLevelToView = leastPrivilegedUserLevelAllowed > s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this);
            if (changeUserLevelToProtect || changesUserLevel || changeUserLevelToView)
            {
                using (Setup.GetUndoToken(SetupsResources.ChannelProtectionOptionsChangedUndoToken))
                {
                    if (changesUserLevel)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToView)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToProtect)
                    {
                        // Example: protect level 2, new edit level 2 gives protect level 1,
                        // leaving level 2 able to edit but not protect.
                        s_leastPrivilegedUserLevelAllowedToProtectChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to <see cref="ChannelProtectionConfigurability.ReadOnly" /> protected
        ///     channels.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit channel protections.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCanViewProtectedChannels(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Viewing is the weakest right, so the protect and edit levels are each moved above
            // the new view level when they would otherwise include it.
            var changeUserLevelToProtect = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this);
            var changeUserLevelToEdit = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this);
            var changeUserLevel = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this);
            if (changeUserLevelToProtect || changeUserLevelToEdit || changeUserLevel)
            {
                using (Setup.GetUndoToken(SetupsResources.ChannelProtectionOptionsChangedUndoToken))
                {
                    if (changeUserLevel)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToEdit)
                    {
                        // Example: edit level 3, new view level 2 gives edit level 1, so level 2
                        // can only view.
                        s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                    if (changeUserLevelToProtect)
                    {
                        s_leastPrivilegedUserLevelAllowedToProtectChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to not view protected channels.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit channel protections.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCannotViewProtectedChannels(int leastPrivilegedUserLevelAllowed)
        {
            // The value given is the most privileged level that may not even view; every right is
            // moved to one level above it where needed.
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Example: view level 4, argument 3 gives view level 2, so level 3 and beyond lose all
            // access.
            var changesUserLevelToProtect = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this);
            var changeUserLevelToEdit = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this);
            var changeUserLevelToView = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this);
            if (changesUserLevelToProtect || changeUserLevelToEdit || changeUserLevelToView)
            {
                using (Setup.GetUndoToken(SetupsResources.ChannelProtectionOptionsChangedUndoToken))
                {
                    if (changeUserLevelToView)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                    if (changeUserLevelToEdit)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                    if (changesUserLevelToProtect)
                    {
                        s_leastPrivilegedUserLevelAllowedToProtectChannels.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to
        ///     <see cref="ManufacturerItemConfigurability.Editable">edit manufacturer items</see>.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit manufacturer items.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCanEditManufacturerItems(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Editing manufacturer items implies seeing hidden ones, so the view level is pulled
            // down to a less privileged edit level.
            var changesUserLevel = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this);
            var changeUserLevelToView = leastPrivilegedUserLevelAllowed > s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this);
            if (changesUserLevel || changeUserLevelToView)
            {
                using (Setup.GetUndoToken(SetupsResources.ManufacturerItemOptionsChangedUndoToken))
                {
                    if (changesUserLevel)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToView)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to <see cref="ManufacturerItemConfigurability.ReadOnly">view
        ///     hidden manufacturer items</see>.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit manufacturer items.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCanViewHiddenManufacturerItems(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // A view level not above the edit level would let that level edit, so the edit level
            // is moved one level more privileged.
            var changeUserLevelToEdit = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this);
            var changesUserLevel = leastPrivilegedUserLevelAllowed != s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this);
            if (changeUserLevelToEdit || changesUserLevel)
            {
                using (Setup.GetUndoToken(SetupsResources.ManufacturerItemOptionsChangedUndoToken))
                {
                    if (changesUserLevel)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed);
                    }
                    if (changeUserLevelToEdit)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                }
            }
        }

        /// <summary>
        ///     Sets the least privileged user level allowed to not be able to view and edit manufacturer items.
        /// </summary>
        /// <param name="leastPrivilegedUserLevelAllowed">The least privileged user level allowed to edit manufacturer items.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the current user level is not
        ///     <see cref="UserGroup.MostPrivilegedLevel" />.
        /// </exception>
        private void SetCannotEditManufacturerItems(int leastPrivilegedUserLevelAllowed)
        {
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // The argument is the most privileged level that may neither edit nor view; both
            // levels move above it when they would include it.
            var changesUserLevelToEdit = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this);
            var changeUserLevelToView = leastPrivilegedUserLevelAllowed <= s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this);
            if (changesUserLevelToEdit || changeUserLevelToView)
            {
                using (Setup.GetUndoToken(SetupsResources.ManufacturerItemOptionsChangedUndoToken))
                {
                    if (changeUserLevelToView)
                    {
                        s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                    if (changesUserLevelToEdit)
                    {
                        s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.SetValue(this, leastPrivilegedUserLevelAllowed - 1);
                    }
                }
            }
        }

        /// <summary>
        ///     Called when the options of this node are updated.
        /// </summary>
        private void OnChannelProtectionOptionsUpdated()
        {
            // Fired from every property change, including undo and deserialize, so listeners see
            // the same changes the user made.
            m_channelProtectionOptions.RaiseOptionsChanged();
        }

        /// <summary>
        ///     Called when the manufacturer status options are updated.
        /// </summary>
        private void OnManufacturerStatusOptionsUpdated()
        {
            m_manufacturerItemOptions.RaiseOptionsChanged();
        }

        /// <summary>
        /// Imports the protected channel options from a stream.
        /// </summary>
        /// <param name="reader">The stream to read from.</param>
        /// <param name="userLevel">The user level of the application.</param>
        private void ImportProtectedChannelOptions(BinaryReader reader, int userLevel)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            // Export and import work per user group below the most privileged level; that level
            // always holds every right and is never stored this way.
            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            if (reader.ReadInt32() > s_channelProtectionOptionsVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);

            // The three flags are read in the order they were exported: protect, edit, view. The
            // strongest true flag grants that right to the given level through the normal setter,
            // keeping the levels consistent; a level with no flag cannot view.
            var canProtect = reader.ReadBoolean();
            var canEdit = reader.ReadBoolean();
            var canView = reader.ReadBoolean();
            if (canProtect)
                SetCanProtectChannels(userLevel);
            else if (canEdit)
                SetCanEditProtectedChannels(userLevel);
            else if (canView)
                SetCanViewProtectedChannels(userLevel);
            else
                SetCannotViewProtectedChannels(userLevel);
        }

        /// <summary>
        /// Exports the protected channel options to a stream.
        /// </summary>
        /// <param name="writer">The stream to write to.</param>
        /// <param name="userLevel">The user level of the application.</param>
        private void ExportProtectedChannelOptions(BinaryWriter writer, int userLevel)
        {  
            if (writer == null)
                throw new ArgumentNullException("writer");
            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");

            writer.Write(s_channelProtectionOptionsVersion);

            // Each flag records whether the given level currently holds that right, that is
            // whether its threshold is at or above the level number.
            writer.Write(s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this) >= userLevel);
            writer.Write(s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this) >= userLevel);
            writer.Write(s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this) >= userLevel);
        }

        /// <summary>
        /// Imports the manufacturer status options from a stream.
        /// </summary>
        /// <param name="reader">The stream to read from.</param>
        /// <param name="userLevel">The user level of the application.</param>
        private void ImportManufacturerStatusOptions(BinaryReader reader, int userLevel)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");
            if (Setup.UserLevel != UserGroup.MostPrivilegedLevel)
                throw new NotEditableException();

            // Version checked before the flags, matching the order written by the export.
            if (reader.ReadInt32() > s_manufacturerStatusOptionsVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);

            // Flags are read in export order: edit, then view hidden; edit takes precedence and a
            // level with neither flag can do neither.
            var canEditItems = reader.ReadBoolean();
            var canViewItems = reader.ReadBoolean();
            if (canEditItems)
                SetCanEditManufacturerItems(userLevel);
            else if (canViewItems)
                SetCanViewHiddenManufacturerItems(userLevel);
            else
                SetCannotEditManufacturerItems(userLevel);
        }

        /// <summary>
        /// Exports the manufacturer status options to a stream.
        /// </summary>
        /// <param name="writer">The stream to write to.</param>
        /// <param name="userLevel">The user level of the application.</param>
        private void ExportManufacturerStatusOptions(BinaryWriter writer, int userLevel)
        {  
            if (writer == null)
                throw new ArgumentNullException("writer");
            if (userLevel <= UserGroup.MostPrivilegedLevel)
                throw new ArgumentOutOfRangeException("userLevel");

            writer.Write(s_manufacturerStatusOptionsVersion);

            // True when the given level currently may edit, or may view hidden items.
            writer.Write(s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this) >= userLevel);
            writer.Write(s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this) >= userLevel);
        }

        /// <summary>
        ///     Gets the localized name for this type.
        /// </summary>
        /// <returns>Returns the localized name for this type.</returns>
        protected override string GetLocalizedName()
        {
            return NodesResources.SetupOptionsNodeName;
        }

        /// <summary>
        /// Called when the node has been initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Set the default protection configurability of the Setup.
            var userLevel = Setup.UserLevel;
            // Rights are tested from strongest to weakest, so a level gets the strongest
            // configurability it qualifies for; if none matches, the setup keeps its existing
            // value.
            if (userLevel <= s_leastPrivilegedUserLevelAllowedToProtectChannels.GetValue(this))
                Setup.ChannelProtections = ChannelProtectionConfigurability.EditProtection;
            else if (userLevel <= s_leastPrivilegedUserLevelAllowedToEditProtectedChannels.GetValue(this))
                Setup.ChannelProtections = ChannelProtectionConfigurability.Editable;
            else if (userLevel <= s_leastPrivilegedUserLevelAllowedToViewProtectedChannels.GetValue(this))
                Setup.ChannelProtections = ChannelProtectionConfigurability.ReadOnly;

            // Set the default hidden status configurability of the Setup.
            if (userLevel <= s_leastPrivilegedUserLevelAllowedToEditManufacturerItems.GetValue(this))
                Setup.ManufacturerItems = ManufacturerItemConfigurability.Editable;
            else if (userLevel <= s_leastPrivilegedUserLevelAllowedToViewHiddenManufacturerItems.GetValue(this))
                Setup.ManufacturerItems = ManufacturerItemConfigurability.ReadOnly;
        }
    }
}
