using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///     Represents the collection of user groups in a <see cref="Setup" />.
    /// </summary>
    public class UserGroupCollection : SetupElementCollection<UserGroup, SetupLockingNode>
    {
        /// <summary>
        ///     Initializes a new instance.
        /// </summary>
        internal UserGroupCollection() 
            : base(false)
        {
        }

        /// <summary>
        ///     Gets the user group types supported by this application.
        /// </summary>
        public static IEnumerable<Guid> Types
        {
            get { return UserGroupFactory.ElementTypeIdentifiers; }
        }

        /// <summary>
        ///     Gets the display name for the user group type identified by a given GUID hash.
        /// </summary>
        /// <param name="actuatorType">The GUID hash of the user group type.</param>
        /// <returns>The name of the user group type represented by the given GUID hash.</returns>
        public static string GetDisplayNameForType(Guid actuatorType)
        {
            return UserGroupFactory.GetElementName(actuatorType);
        }

        /// <summary>
        ///     Adds a user group to the experiment setup.
        /// </summary>
        /// <returns>The <see cref="UserGroup">user group</see> that was added to the experiment setup.</returns>
        /// <exception cref="NotEditableException">
        ///     Occurs if the element is not editable (i.e. either locked, or read-only due to
        ///     a higher <see cref="IExperiment.WorkflowState">workflow state</see>).
        /// </exception>
        public UserGroup Add()
        {
            // Check for illegal state
            if (IsReadOnly)
                throw new NotEditableException();

            // Creating and adding share one undo token, so a single undo removes the new group.
            UserGroup userGroup;
            using (GetUndoToken(SetupsResources.AddUserGroupUndoToken))
            {
                userGroup = CreateItem();
                AddItem(userGroup);
            }
            return userGroup;
        }

        /// <summary>
        ///     Removes the user group from the setup experiment.
        /// </summary>
        /// <param name="userGroups">The <see cref="UserGroup">user groups</see> to remove.</param>
        /// <exception cref="NotEditableException">
        ///     Occurs if the element is not editable (i.e. either locked, or read-only due to
        ///     a higher <see cref="IExperiment.WorkflowState">workflow state</see>).
        /// </exception>
        public void Remove(List<UserGroup> userGroups)
        {
            // Check for illegal state
            if (IsReadOnly)
                throw new NotEditableException();

            // The read-only check comes first, so a locked or read-only setup never has groups
            // removed.
            RemoveItemRange(userGroups);
        }

        /// <summary>
        ///     Creates an setup experiment setup item.
        /// </summary>
        /// <returns>The created <see cref="UserGroup" />.</returns>
        protected override UserGroup CreateItem()
        {
            // The name is numbered so it does not clash with existing group names.
            var name = DordaVio.NumberedNameGenerator.Generate(SetupsResources.DefaultUserGroupPrefix,
                this.Select(u => u.Name));
            // The new group takes a level one past the highest existing level, making it the least
            // privileged; with no groups, LastOrDefault gives 0 and the level is 1.
            return new UserGroup(this.Select(u => u.Level).OrderBy(l => l).LastOrDefault() + 1, name);
        }

        /// <summary>
        /// Imports a user group from a stream.
        /// </summary>
        /// <param name="reader">The stream to read from.</param>
        /// <param name="allOptions">If not null, this param forces the user group's options to match exactly those whose names are contained in this array. Any options not contained in this array will be removed, and any contained in this array but missing in the user group will be added. Any more options should be imported.</param>
        /// <returns>Returns the imported user group.</returns>
        public UserGroup Import(BinaryReader reader, IEnumerable<SetupNodeUserLevelOptions> allOptions)
        {
            // Check for illegal state
            if (IsReadOnly)
                throw new NotEditableException();

            UserGroup newUser;
            using (GetUndoToken(SetupsResources.ImportUserGroupUndoToken))
            {
                // The group is built from the stream and then added under one undo token, so a
                // single undo removes the imported group.
                newUser = UserGroupFactory.Import(reader, allOptions);
                AddItem(newUser);
            }
            return newUser;
        }
    }
}
