/*
 * Holds a persisted collection of look-up tables plus a hidden flag that decides whether those
 * tables stay editable once the owning setup is locked. The constructor turns the requested
 * visibility into locking or disabling, starts with an empty collection and registers a locking
 * option that reads and writes that flag. Serialize writes the version, the base state, the
 * collection and then the flag, and Deserialize reads them back in the same order. When the node
 * is initialized inside a locked setup, the flag chooses between editable and locked visibility.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.Comparison;

namespace DordaVio.Toolset.Setups.LookupTables
{
    /// <summary>
    ///     A <see cref="PersistableSetupNode">setup node</see> that contains a collection of look-up tables.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTablesNode : PersistableSetupNode, ILookupTablesNode
    {
        /// <summary>
        /// Streams at version 2 carry the visible-when-locked flag after the collection;
        /// Deserialize rejects any stream with a higher number.
        /// </summary>
        private const Int32 s_currentVersion = 2;

        private static readonly SmartProperty<CoreFunctionality, LookupTablesNode> s_lookupTablesFunctionality;
        private static readonly SmartProperty<LookupTableCollection, LookupTablesNode> s_lookupTables;
        private static readonly SmartProperty<Boolean, LookupTablesNode> s_lookupTablesVisibleWhenLocked;

        /// <summary>
        /// Set by MarkAsNotLockable and only consulted when reading version 1 data, where it
        /// becomes the visible-when-locked flag.
        /// </summary>
        private Boolean m_markedAsNotLockable;

        private static readonly Guid s_nodeType = new Guid("{9E90AF88-8CF1-486d-BEA8-193ACF95F53F}");

        static LookupTablesNode()
        {
            s_lookupTablesFunctionality = CreateHiddenProperty<CoreFunctionality, LookupTablesNode>(
                new SmartPropertyData<LookupTablesNode, CoreFunctionality>());

            s_lookupTables = CreateProperty<LookupTableCollection, LookupTablesNode>(
                node => node.LookupTables,
                new PersistedCollectionData<LookupTablesNode, LookupTableCollection, LookupTable>());

            // True keeps the tables editable when the setup is locked; its change callback does
            // nothing, so changing it raises no event.
            s_lookupTablesVisibleWhenLocked = CreateHiddenProperty<Boolean, LookupTablesNode>(
                new PersistedBooleanData<LookupTablesNode>((node, areEditable) => { }));
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="LookupTablesNode"/> class.
        /// </summary>
        /// <param name="visibility">The visibility of the node.</param>
        /// <param name="isFavorite">Whether the node is marked as a favorite node.</param>
        public LookupTablesNode(SetupNodeVisibility visibility, Boolean isFavorite)
        {
            Visibility = visibility;
            IsFavorite = isFavorite;

            s_lookupTables.SetValue(this, new LookupTableCollection());
            // ReadOnly and Locked both lock the node, Hidden only disables it, and any other value
            // throws.
            switch(Visibility)
            {
                case SetupNodeVisibility.ReadOnly:
                    Lock();
                    break;

                case SetupNodeVisibility.Hidden:
                    IsEnabled = false;
                    break;

                case SetupNodeVisibility.Editable:
                    // No locking.
                    break;

                case SetupNodeVisibility.Locked:
                    Lock();
                    break;

                default:
                    throw new UnexpectedEnumValueException("Visibility", (Int32) Visibility, typeof (SetupNodeVisibility));
            }

            s_lookupTablesFunctionality.SetValue(this, new CoreFunctionality(CoreFunctionality.LookupTables));
            // The option's getter and setter go straight to the hidden flag, so a change is saved
            // by Serialize and applied the next time OnInitialized runs in a locked setup.
            RegisterLockingOption(
                new SetupNodeLockingOption(
                    LookupTablesResources.ConfigurableLookupTablesLockingOptionName,
                    LookupTablesResources.ConfigurableLookupTablesLockingOptionDescription,
                    () => s_lookupTablesVisibleWhenLocked.GetValue(this),
                    editable => s_lookupTablesVisibleWhenLocked.SetValue(this, editable)));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            Int32 version = reader.ReadInt32();
            if(version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // The enabled state is not in the stream; it is recomputed from the visibility the
            // base just restored.
            IsEnabled = Visibility != SetupNodeVisibility.Hidden;

            s_lookupTables.Read(this, reader);
            // Version 1 streams have no flag after the collection, so it falls back to
            // m_markedAsNotLockable; for example, version 1 data with that field true gives a flag
            // of true, leaving the tables editable under a locked setup.
            if(version > 1)
            {
                s_lookupTablesVisibleWhenLocked.Read(this, reader);
            }
            else
            {
                s_lookupTablesVisibleWhenLocked.SetValue(this, m_markedAsNotLockable);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The current version is always written, so anything saved here is read back through
            // the version 2 branch.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_lookupTables.Write(this, writer);
            s_lookupTablesVisibleWhenLocked.Write(this, writer);
        }

        /// <summary>
        ///     Gets the collection of look-up tables in this node.
        /// </summary>
        /// <value>The collection of look-up tables in this node.</value>
        public LookupTableCollection LookupTables
        {
            get { return s_lookupTables.GetValue(this); }
        }

        protected override Guid NodeType
        {
            get { return s_nodeType; }
        }

        #region Overrides of PersistableSetupNode

        protected override String GetLocalizedName()
        {
            return LookupTablesResources.Name_LookupTablesNode;
        }

        #endregion

        /// <summary>
        /// True only for Editable; ReadOnly, Locked and Hidden all count as not editable.
        /// </summary>
        public Boolean IsEditable
        {
            get { return Visibility == SetupNodeVisibility.Editable; }
        }

        #region Overrides of SetupNode

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // In a locked setup the flag overrides the earlier visibility: true makes even a
            // ReadOnly node Editable, and false makes it Locked and locks it. An unlocked setup
            // keeps the constructed or deserialized visibility.
            if (Setup.IsLocked)
            {
                if (s_lookupTablesVisibleWhenLocked.GetValue(this))
                {
                    Visibility = SetupNodeVisibility.Editable;
                }
                else
                {
                    Visibility = SetupNodeVisibility.Locked;
                    Lock();
                }
            }

            IsEnabled = Visibility != SetupNodeVisibility.Hidden;
        }

        protected override void MarkAsNotLockable()
        {
            // The Core node used to be lockable, so grandfather the value in.
            m_markedAsNotLockable = true;
        }

        protected override Renderer GenerateRenderer()
        {
            return new LookupTablesNodeRenderer(this, GenerateReportHash());
        }

        #endregion
    }
}
