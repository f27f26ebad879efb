/*
 * Holds an event's decodes, building each one through an InformationDecode constructor so every
 * Add runs that decode's range checks. Event's constructors add all the decodes they are given and
 * then call LockDecodes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Defines information decode specifications that act during the capture of an event.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class InformationDecodeCollection : SetupElementCollection<InformationDecode, Event>
    {
        internal InformationDecodeCollection()
        {
            // Documented.
        }

        public void Add(Int32 start, Int32 length)
        {
            AddItem(new InformationDecode(start, length));
        }

        public void Add(Int32 start, Toolset.DataType type)
        {
            AddItem(new InformationDecode(start, type));
        }

        /// <summary>
        /// Supplies an empty, unvalidated decode for the base collection to create.
        /// </summary>
        protected override InformationDecode CreateItem()
        {
            return new InformationDecode();
        }

        /// <summary>
        /// Exposes the base Lock to Event, which calls it once the decodes are populated.
        /// </summary>
        internal void LockDecodes()
        {
            Lock();
        }
    }
}
