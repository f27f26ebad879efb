using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Specialized;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Abstract base class for <see cref="IOStream"/> container <see cref="SetupElement"/> objects that
    /// define a push button group.
    /// </summary>
    /// <seealso cref="DecodePushButtonGroupContent"/>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    #pragma warning disable 612, 618 // don't complain about obsolete members
    public abstract class PushButtonGroupContent : PacketContent
    #pragma warning restore 612, 618
    {
        /// <summary>
        /// This version stamp covers only this level's data: the buttons collection after the base
        /// packet data.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Creates a new instance of the <see cref="PushButtonGroupContent"/> class.
        /// </summary>
        /// <param name="direction">Direction of this object.</param>
        /// <param name="measuresAreInBits">Whether measures start and end positions are in bits instead of bytes.</param>
        protected PushButtonGroupContent(IOStreamDirection direction, Boolean measuresAreInBits)
            : base(measuresAreInBits)
        {
            // The collection reports every change through OnButtonsChanged, so derived overrides
            // run on each add or remove.
            s_buttons.SetValue(this, new PushButtonContentCollection(direction, OnButtonsChanged));
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The order must mirror Serialize: version, base packet data, then buttons.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            { throw new IOException(PersistenceVersionTooNew); }
            base.Deserialize(reader);
            s_buttons.Read(this, reader);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_buttons.Write(this, writer);
        }

        /// <summary>
        /// Gets the collection of push buttons in the stream.
        /// </summary>
        public PushButtonContentCollection Buttons
        { get { return s_buttons.GetValue(this); } }

        /// <summary>
        /// Called to notify derived classes when the <see cref="Buttons"/> collection changes.
        /// </summary>
        /// <param name="args">Data about the change.</param>
        protected virtual void OnButtonsChanged(NotifyCollectionChangedEventArgs args)
        {
            // Revalidating on every collection change re-runs the 1 to 32 count limits at once.
            Setup.Revalidate(this);
        }

        #region SmartProperty Nodes

        /// <summary>
        /// The smart property representing the <see cref="Buttons"/> property.
        /// </summary>
        private static readonly SmartProperty<PushButtonContentCollection, PushButtonGroupContent> s_buttons =
            CreateProperty<PushButtonContentCollection, PushButtonGroupContent>(
                content => content.Buttons,
                new PersistedCollectionData<PushButtonGroupContent, PushButtonContentCollection, PushButtonContent>(new ContentsValidation()));

        #endregion

        #region Private Classes

        /// <summary>
        /// Specifies constraints on elements of <see cref="PushButtonGroupContent"/>.
        /// </summary>
        private sealed class ContentsValidation : ListValidation<PushButtonContent, PushButtonGroupContent>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ContentsValidation"/>
            /// class.
            /// </summary>
            public ContentsValidation()
            {
                // A group with no buttons is reported with the AtLeastOnePushButtonMustBeDefined
                // message.
                AddValidator(new MinimumItemCountValidator<PushButtonContent, PushButtonGroupContent>(1, StreamsResources.AtLeastOnePushButtonMustBeDefined));
                // At most 32 buttons are allowed, so a 33rd button is reported with the
                // TooManyPushButtonsDefined message.
                AddValidator(new MaximumItemCountValidator<PushButtonContent, PushButtonGroupContent>(32, StreamsResources.TooManyPushButtonsDefined));
            }
        }
        #endregion
    }
}
