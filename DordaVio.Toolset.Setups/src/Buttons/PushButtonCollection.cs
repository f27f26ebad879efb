namespace DordaVio.Toolset.Setups.Buttons
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using DordaVio.Toolset.Metadata.Core;

    /// <summary>
    /// Represents the strongly typed collection of elements that are contained within
    /// this push button group.
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.Setups.SetupElementCollection{DordaVio.Toolset.Setups.Buttons.PushButton, DordaVio.Toolset.Setups.Buttons.PushButtonGroup}" />
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class PushButtonCollection : SetupElementCollection<PushButton, PushButtonGroup>
    {
        /// <summary>
        /// The index number of the next button to be read.
        /// </summary>
        private int m_nextButtonReadIndex;

        /// <summary>
        /// Initializes a new instance of the <see cref="PushButtonCollection"/> class.
        /// </summary>
        /// <param name="onCollectionChanged">The delegate to invoke to raise the collection changed event.</param>
        internal PushButtonCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged) :
            base(true, onCollectionChanged)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PushButtonCollection"/> class.
        /// </summary>
        /// <param name="items">The items to initially seed the collection with.</param>
        /// <param name="isReadOnly">Whether the collection is read only.</param>
        /// <param name="onCollectionChanged">The delegate to invoke to raise the collection changed event.</param>
        internal PushButtonCollection(IEnumerable<PushButton> items, bool isReadOnly, Action<NotifyCollectionChangedEventArgs> onCollectionChanged) :
            base(true, onCollectionChanged, items, isReadOnly)
        {
        }

        /// <summary>
        /// Forwards to an unlocked button with no inversion support.
        /// </summary>
        [Obsolete("New Add() method added with more options", true)]
        public PushButton Add(string name)
        {
            return this.Add(name, false, PushButtonInversion.None);
        }

        /// <summary>
        /// Creates a new push button in this group, given a variable name.
        /// Throws an exception if the name is invalid (duplicate name, invalid characters, etc.)
        /// </summary>
        /// <param name="name">The name of a new push button.</param>
        /// <param name="lockButton">if set to true, the button will be locked and thus the user
        /// will be prevented from modifying or renaming it.</param>
        /// <param name="inversion">Specified whether the push button can be inverted.</param>
        /// <returns>The newly created push button.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>, or an empty string.</exception>
        /// <exception cref="SetupElementStateException">The collection is read only.</exception>
        public PushButton Add(string name, bool lockButton, PushButtonInversion inversion)
        {
            // An empty name also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            PushButton newEntry;
            using (UndoRedoToken undoRedoToken = GetUndoToken(string.Format(CultureInfo.InvariantCulture, ButtonsResources.AddPushButtonUndoToken, name)))
            {
                // The name goes through the Name setter, which rebuilds events before the button
                // joins the collection. Lock is applied only after that.
                newEntry = new PushButton(inversion) { Name = name };
                if (lockButton)
                {
                    newEntry.Lock();
                }

                base.AddItem(newEntry);
            }

            return newEntry;
        }

        [SuppressMessage(
             "Microsoft.Design",
             "CA1062:Validate arguments of public methods", 
             MessageId = "0")]
        protected override string GetChildName(PushButton item)
        {
            return item.Name;
        }

        /// <summary>
        /// A read-only collection keeps its own items. Loaded data is read into them in place
        /// rather than added.
        /// </summary>
        protected override void AddLoadedItems(List<PushButton> newItems)
        {
            if (!this.IsReadOnly)
            {
                base.AddLoadedItems(newItems);
            }
        }

        protected override void PrepareForLoad()
        {
            // The index is reset so CreateItem hands back the existing buttons in order. The base
            // preparation is skipped for read-only collections.
            if (IsReadOnly)
            {
                m_nextButtonReadIndex = 0;
            }
            else
            {
                base.PrepareForLoad();
            }
        }

        protected sealed override PushButton ReadItem(BinaryReader reader)
        {
            PushButton button = base.ReadItem(reader);
            // The index advances per item, so the next CreateItem returns the following button.
            m_nextButtonReadIndex++;
            return button;
        }

        protected sealed override PushButton CreateItem()
        {
            PushButton item;
            // we always read the next (or first) button from the group
            if (IsReadOnly)
            {
                // The stream must hold no more buttons than this read-only collection contains.
                item = this[m_nextButtonReadIndex];
            }
            // allow for extensibility
            else
            {
                // Inversion support is not known here. For version 2 data it is read from the
                // stream afterwards.
                item = new PushButton(PushButtonInversion.None);
            }
            return item;
        }
    }
}
