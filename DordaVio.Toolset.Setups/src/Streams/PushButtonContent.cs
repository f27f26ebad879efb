using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Abstract base class for <see cref="SetupElement"/> objects that define a push button.
    /// </summary>
    /// <seealso cref="DecodePushButtonContent"/>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    #pragma warning disable 612, 618 // don't complain about obsolete members
    public abstract class PushButtonContent : SetupElement
    #pragma warning restore 612, 618
    {
        /// <summary>
        /// Each level of the hierarchy writes its own version stamp ahead of its base data. A
        /// reader rejects any stamp above this value, so raising it makes older builds refuse the
        /// stream.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Gets the name of the push button.
        /// </summary>
        [SuppressMessage("Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract String GetName();

        /// <summary>
        /// Called when <see cref="IsEditable"/> changes.
        /// </summary>
        public event EventHandler IsEditableChanged;

        /// <summary>
        /// Creates a new instance of the <see cref="PushButtonContent"/> class.
        /// </summary>
        protected PushButtonContent()
        {
            // Elements start editable. A parent lock still overrides this flag in the getter.
            s_isEditable.SetValue(this, true);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The read order must mirror Serialize: this version, then base data. A newer stamp
            // throws before any base data is consumed, while equal or older stamps are accepted.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            { throw new IOException(PersistenceVersionTooNew); }
            base.Deserialize(reader);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The write order must stay in step with Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        /// Determines if the button and it's settings can be altered by the user.
        /// </summary>
        /// <value>
        /// True, if the user can alter this object; otherwise false.
        /// </value>
        public Boolean IsEditable
        {
            // This is the effective value: it is false whenever the parent locks, whatever flag is
            // stored.
            get
            { return !LockedByParent && s_isEditable.GetValue(this); }
            internal set
            {
                // A locked element throws even when the new value equals the stored one.
                if (LockedByParent)
                { throw new NotEditableException(); }

                // Equal values are skipped, so no undo entry is recorded for them.
                if (s_isEditable.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetIsEditableUndoToken))
                    {
                        s_isEditable.SetValue(this, value);
                        // The preview hook runs after the new value is stored and inside the same
                        // undo scope, so overrides see the new value.
                        OnPreviewIsEditableChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Called when <see cref="IsEditable"/> changes.
        /// </summary>
        /// <param name="e">Event data describing the change.</param>
        protected virtual void OnIsEditableChanged(EventArgs e)
        {
            if (IsEditableChanged != null)
            { IsEditableChanged(this, e); }
        }

        /// <summary>
        /// Called on <see cref="IsEditable"/> changes prior to calling <see cref="OnIsEditableChanged"/>
        /// to notify derived classes about pending changes.
        /// </summary>
        protected virtual void OnPreviewIsEditableChanged()
        { }

        /// <summary>
        /// Gets the name of the push button for internal use.
        /// </summary>
        internal String InternalName
        { get { return GetName(); } }

        /// <summary>
        /// Called when <see cref="InternalName"/> changes.
        /// </summary>
        internal event EventHandler InternalNameChanged;

        /// <summary>
        /// Called when the name of the push button changes.
        /// </summary>
        /// <param name="e">Event data describing the change.</param>
        protected virtual void OnNameChanged(EventArgs e)
        {
            // Derived overrides must call this base method, or InternalNameChanged stops firing.
            if (InternalNameChanged != null)
            { InternalNameChanged(this, e); }
        }

        #region SmartProperty Nodes

        /// <summary>
        /// The smart property representing the <see cref="IsEditable"/> property.
        /// </summary>
        private static readonly SmartProperty<Boolean, PushButtonContent> s_isEditable =
            CreateProperty<Boolean, PushButtonContent>(
                content => content.IsEditable,
                new SmartPropertyData<PushButtonContent, Boolean>(
                    (content, isEditable) =>
                    { content.OnIsEditableChanged(EventArgs.Empty); }));

        #endregion
    }
}
