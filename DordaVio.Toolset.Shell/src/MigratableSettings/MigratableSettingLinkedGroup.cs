/*
 * Builds a group whose members are tied to same-named members of another group. After the base
 * scan, members with no same-named counterpart in the linked group are removed. Each remaining
 * pair gets a MigratableLinkedSetting that copies name and action changes in both directions. The
 * group copies the linked group's Action, and ShouldMigrate is held to false, at group and member
 * level, whenever the linked side is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Shell.MigratableSettings
{
    public sealed class MigratableSettingLinkedGroup : MigratableSettingGroup
    {
        private readonly MigratableSettingGroup m_linkedGroup;
        /// <summary>
        /// One entry per kept member. Each entry holds event subscriptions on both members and must
        /// be disposed.
        /// </summary>
        private readonly List<MigratableLinkedSetting> m_linkedSettings = new List<MigratableLinkedSetting>();

        public MigratableSettingLinkedGroup(string name, string sourceFolderPath, string targetFolderPath, MigratableSettingGroup linkedGroup, string fileExtension, MigrationAction action, bool canEditAction)
            : base(name, new List<MigratableSettingGroupItem>{ new MigratableSettingGroupItem(sourceFolderPath, targetFolderPath, fileExtension, true)}, action, canEditAction)
        {
            m_linkedGroup = linkedGroup ?? throw new ArgumentNullException("linkedGroup");

            // These subscriptions run after the base constructor has scanned the folders and built
            // Members.
            m_linkedGroup.ActionChanged += m_linkedGroup_ActionChanged;
            m_linkedGroup.ShouldMigrateChanged += m_linkedGroup_ShouldMigrateChanged;

            PopulateLinkedGroupItems();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing == true)
                {
                    m_linkedGroup.ActionChanged -= m_linkedGroup_ActionChanged;
                    m_linkedGroup.ShouldMigrateChanged -= m_linkedGroup_ShouldMigrateChanged;

                    foreach (var linkedSetting in m_linkedSettings)
                    {
                        linkedSetting.Dispose();
                    }
                }
            }
            finally
            {
                // Placed in finally so the base group still detaches from its members if releasing
                // a pair throws.
                base.Dispose(disposing);
            }
        }

        private void PopulateLinkedGroupItems()
        {
            // ToArray copies the members first, because RemoveMember changes the underlying list
            // and enumerating that list directly would fail.
            foreach (var member in Members.ToArray())
            {
                // SingleOrDefault throws if the linked group has more than one member with this
                // name; null means there is no counterpart.
                var linkedMember = m_linkedGroup.Members.SingleOrDefault(x => x.Name == member.Name);
                if (linkedMember != null)
                {
                    m_linkedSettings.Add(new MigratableLinkedSetting(member, linkedMember));
                }
                else
                {
                    RemoveMember(member);
                }
            }
        }

        /// <summary>
        /// Updates the migrate option if linked ShouldMigrate was false.
        /// </summary>
        protected override void OnShouldMigrateChanged()
        {
            // The base call runs first, so the value is pushed to the members. Then, if the linked
            // group is false, this group is forced back to false, undoing a selection the linked
            // side does not allow.
            base.OnShouldMigrateChanged();
            EnsureShouldMigrateIsAllowed();
        }

        private void m_linkedGroup_ActionChanged(object sender, EventArgs e)
        {
            // Action follows the linked group one way only: a change made here is not copied back
            // to it.
            Action = m_linkedGroup.Action;
        }

        private void m_linkedGroup_ShouldMigrateChanged(object sender, EventArgs e)
        {
            EnsureShouldMigrateIsAllowed();
        }

        private void EnsureShouldMigrateIsAllowed()
        {
            // A true or null linked value leaves this group unchanged; only false is enforced.
            if (m_linkedGroup.ShouldMigrate == false)
            {
                ShouldMigrate = false;
            }
        }

        /// <summary>
        /// Used to represent a linked setting between two <see cref="MigratableSettingGroup"/> objects.
        /// </summary>
        private class MigratableLinkedSetting : IDisposable
        {
            private readonly MigratableSetting m_member;
            private readonly MigratableSetting m_linkedMember;

            public MigratableLinkedSetting(MigratableSetting member, MigratableSetting linkedMember)
            {
                m_member = member;
                m_linkedMember = linkedMember;

                m_member.NameChanged += Member_NameChanged;
                m_member.ActionChanged += Member_ActionChanged;
                m_member.ShouldMigrateChanged += Member_ShouldMigrateChanged;
                m_linkedMember.NameChanged += LinkedMember_NameChanged;
                m_linkedMember.ActionChanged += LinkedMember_ActionChanged;
                m_linkedMember.ShouldMigrateChanged += LinkedMember_ShouldMigrateChanged;
            }

            public void Dispose()
            {
                Dispose(true);
            }

            private void Dispose(bool disposing)
            {
                if (disposing == true)
                {
                    m_member.NameChanged -= Member_NameChanged;
                    m_member.ActionChanged -= Member_ActionChanged;
                    m_member.ShouldMigrateChanged -= Member_ShouldMigrateChanged;
                    m_linkedMember.NameChanged -= LinkedMember_NameChanged;
                    m_linkedMember.ActionChanged -= LinkedMember_ActionChanged;
                    m_linkedMember.ShouldMigrateChanged -= LinkedMember_ShouldMigrateChanged;
                }
            }

            private void Member_NameChanged(object sender, EventArgs e)
            {
                // Name and Action are mirrored in both directions, so a rename on either side
                // keeps the pair matchable by name.
                m_linkedMember.Name = m_member.Name;
            }

            private void Member_ActionChanged(object sender, EventArgs e)
            {
                m_linkedMember.Action = m_member.Action;
            }

            private void Member_ShouldMigrateChanged(object sender, EventArgs e)
            {
                EnsureShouldMigrateIsAllowed();
            }

            private void LinkedMember_ActionChanged(object sender, EventArgs e)
            {
                m_member.Action = m_linkedMember.Action;
            }

            private void LinkedMember_NameChanged(object sender, EventArgs e)
            {
                m_member.Name = m_linkedMember.Name;
            }

            private void LinkedMember_ShouldMigrateChanged(object sender, EventArgs e)
            {
                EnsureShouldMigrateIsAllowed();
            }

            private void EnsureShouldMigrateIsAllowed()
            {
                // Only the linked member's false is copied. A member cannot stay selected when its
                // counterpart is cleared, but selecting the counterpart does not select the
                // member. The ShouldMigrate events of both sides run this check.
                if (m_linkedMember.ShouldMigrate == false)
                {
                    m_member.ShouldMigrate = false;
                }
            }
        }
    }
}
