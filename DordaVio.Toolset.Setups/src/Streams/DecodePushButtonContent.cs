using DordaVio.Toolset.Setups;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// <see cref="SetupElement"/> object that defines a decode push button.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    #pragma warning disable 612, 618 // don't complain about obsolete members
    public sealed class DecodePushButtonContent : PushButtonContent
    #pragma warning restore 612, 618
    {
        /// <summary>
        /// This version is independent of the base class's. The stream holds this stamp, then the
        /// base stamp and its data, then the name.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Creates a new instance of the <see cref="DecodePushButtonContent"/> class.
        /// </summary>
        internal DecodePushButtonContent()
        { }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // This order must match Serialize exactly: version, base data, name.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            { throw new IOException(PersistenceVersionTooNew); }
            base.Deserialize(reader);
            s_name.Read(this, reader);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Fields are written in the order Deserialize reads them.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the name of the push button.
        /// </summary>
        /// <value>
        /// Button name string.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public String Name
        {
            get
            { return s_name.GetValue(this); }
            set
            {
                // Only a parent lock blocks the change. The element's own IsEditable flag is not
                // consulted here.
                if (LockedByParent)
                { throw new NotEditableException(); }
                s_name.SetValue(this, value);
            }
        }
        /// <summary>
        /// Called when <see cref="Name"/> changes.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Called when <see cref="Name"/> changes.
        /// </summary>
        /// <param name="e">Event data describing the change.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            // The base runs first, so InternalNameChanged fires before the public NameChanged.
            base.OnNameChanged(e);
            if (NameChanged != null)
            { NameChanged(this, e); }
        }

        #region SetupElement Overrides

        /// <inheritdoc/>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Earlier name errors are cleared first, so correcting the name removes the stale
            // error.
            ClearErrorsForProperty(s_name);

            // Null and empty names fail, but whitespace-only names pass.
            if (String.IsNullOrEmpty(Name))
            { AddErrorForProperty(s_name, new ValidationResult(this, StreamsResources.PushButtonMustBeNamed, ValidationSeverity.Error)); }
        }

        /// <inheritdoc/>
        protected override String GetName()
        { return this.Name; }

        #endregion

        #region Other Overrides

        /// <inheritdoc/>
        protected override string GetUriTypeName()
        {
            return "Push Button";
        }

        #endregion

        #region Smart Properties

        /// <summary>
        /// The smart property representing the <see cref="Name"/> property.
        /// </summary>
        private static readonly SmartProperty<String, DecodePushButtonContent> s_name =
            CreateProperty<String, DecodePushButtonContent>(
                content => content.Name,
                new PersistedStringData<DecodePushButtonContent>(
                    (content, newName) =>
                    { content.OnNameChanged(EventArgs.Empty); }));

        #endregion
    }
}
