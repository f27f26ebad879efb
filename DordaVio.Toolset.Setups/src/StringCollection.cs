using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections.Specialized;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a collection of strings.
    /// </summary>
    /// <typeparam name="TSetupElement">The type of parent this collection has.</typeparam>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
        Justification = "This is a strongly-typed string collection, so it should really be named that way.")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StringCollection<TSetupElement> : SmartCollection<string, TSetupElement> where TSetupElement : SetupElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringCollection&lt;TSetupElement&gt;"/> class
        /// </summary>
        public StringCollection()
            : base(false, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringCollection&lt;TSetupElement&gt;"/> class with the specified collection changed delegate.
        /// </summary>
        public StringCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(false, onCollectionChanged)
        {
        }

        /// <summary>
        /// Adds the specified object to the collection.
        /// </summary>
        /// <param name="item">The object to add.</param>
        public void Add(string item)
        {
            // Read-only collections throw instead of ignoring the add, so callers see the failure.
            if (!IsReadOnly)
            {
                AddItem(item);
            }
            else
            {
                throw new NotEditableException();
            }
        }

        /// <summary>
        /// Adds the specified collection of objects to the collection.
        /// </summary>
        /// <param name="items"> The items to add.</param>
        public void AddRange(IEnumerable<string> items)
        {
            // Null is rejected before the read-only check, so a null argument always gives
            // ArgumentNullException.
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (!IsReadOnly)
            {
                // The sequence is copied to a list first, so a lazy query is run only once and the
                // source may change during the add.
                AddItemRange(items.ToList());
            }
            else
            {
                throw new NotEditableException();
            }
        }

        /// <summary>
        /// Reads the item from the specified file.
        /// </summary>
        /// <param name="reader">The file.</param>
        /// <returns>The item that was read.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "It's already been validated in Common.xpdv.")]
        protected override string ReadItem(BinaryReader reader)
        {
            // Must match WriteItem: BinaryWriter writes a length prefix before the UTF-8 bytes,
            // and ReadString reads that same layout.
            return reader.ReadString();
        }

        /// <summary>
        /// Writes the specified item to the specified file.
        /// </summary>
        /// <param name="writer">The file.</param>
        /// <param name="item">The item.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "It's already been validated in Common.xpdv.")]
        protected override void WriteItem(BinaryWriter writer, string item)
        {
            // Throws ArgumentNullException for a null item, so a collection holding null cannot be
            // saved.
            writer.Write(item);
        }
    }
}
