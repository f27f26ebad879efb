using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Checks that the mask of each bit field fits in the data type of the channel holding the fields: a mask with
    /// a bit above the type's size is reported against its field.
    /// </summary>
    /// <typeparam name="TParent">The type of the element holding the bit fields.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class BitFieldMaskDataTypeValidator<TParent> : ListValidator<BitField, TParent>
        where TParent : SetupElement, IBitFieldCollectionOwner
    {
        /// <inheritdoc/>
        public override IEnumerable<ValidationResult> Validate(TParent parent, ICollection<BitField> items)
        {
            if (parent == null || items == null)
                return Enumerable.Empty<ValidationResult>();

            var bits = parent.DataType.SizeInBits();
            // Types of 32 bits or more hold any mask.
            if (bits <= 0 || bits >= 32)
                return Enumerable.Empty<ValidationResult>();

            var allowed = (1u << bits) - 1u;
            return items
                .Where(field => field != null && (field.Bitmask & ~allowed) != 0)
                .Select(field => new ValidationResult(field, ChannelResources.BitFieldMaskTooBigForDataType, ValidationSeverity.Error))
                .ToList();
        }
    }
}
