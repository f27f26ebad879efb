namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Validator used to validate that bit fields do not overlap.
    /// </summary>
    /// <typeparam name="TParent">
    /// The type of the parent element that contains the collection to be validated.
    /// </typeparam>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    public sealed class NonOverlappingMaskValidator<TParent> : ListValidator<BitField, TParent>
        where TParent : SetupElement, IBitFieldCollectionOwner
    {
        #region ListValidator<BitField,TParent> Members

        /// <summary>
        /// Validates the collection
        /// </summary>
        /// <param name="parent">
        /// The parent bit field source.
        /// </param>
        /// <param name="items">
        /// The collection being validated.
        /// </param>
        /// <returns>
        /// The validation results.
        /// </returns>
        [SuppressMessage( "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "1" )]
        public override IEnumerable<ValidationResult> Validate( TParent parent, ICollection<BitField> items )
        {
            // Stays null until the first overlap is found, so a clean collection allocates nothing
            // and yields the empty sequence below.
            Collection<ValidationResult> results = null;

            // Zero or one field cannot overlap anything.
            if( items.Count > 1 )
            {
                // Calculate the union of all the masks.
                uint union = 0;

                // Collect the bits that are used by more than one mask.
                uint inverseIntersection = 0;

                // First pass: collect, in a single sweep, every bit claimed by two or more masks.
                // The second pass then only examines fields that touch those bits.
                foreach( BitField field in items )
                {
                    uint newMask = field.Bitmask;
                    uint newUnion = union | newMask;
                    // XOR keeps the bits owned by exactly one of the running union and the new
                    // mask. Where the OR and the XOR differ, some bit is already in the union and
                    // also in the new mask.
                    uint newIntersection = union ^ newMask;

                    if( newUnion != newIntersection )
                    {
                        // This equals union & newMask, the bits this field shares with earlier
                        // fields. For example, union 0110 and mask 0011 give OR 0111, XOR 0101 and
                        // shared 0010.
                        uint inverseNewIntersection = newUnion & ~newIntersection;
                        inverseIntersection |= inverseNewIntersection;
                    }

                    union = newUnion;
                }

                // Only a nonzero shared set can produce errors, so the pairwise pass is skipped in
                // the common case.
                if( inverseIntersection != 0 )
                {
                    // Check the masks with union entries to see which ones overlap.
                    BitField[] itemsCopy = items.ToArray();

                    // i is advanced inside the body, so after the increment it points just past
                    // the current field. The inner search continues from there, and the outer loop
                    // resumes from wherever the search stopped.
                    for( int i = 0; i < itemsCopy.Length; )
                    {
                        BitField field = itemsCopy[i];
                        uint fieldMask = field.Bitmask;
                        i++;

                        // Fields that use no shared bit cannot overlap anything and are skipped.
                        if( ( fieldMask & inverseIntersection ) != 0 )
                        {
                            // First find the next item that uses shared bits
                            BitField checkField = null;
                            uint checkMask = 0;

                            // This advances the outer index as well. Fields passed over here use
                            // no shared bit and need no check of their own.
                            for( ; i < itemsCopy.Length; i++ )
                            {
                                checkField = itemsCopy[i];
                                checkMask = checkField.Bitmask;

                                if( ( checkMask & inverseIntersection ) != 0 )
                                {
                                    break;
                                }
                            }

                            // If the search ran off the end, checkMask belongs to a field with no
                            // shared bit, or is 0 when nothing was searched, so the AND is 0 and
                            // no false report is made.
                            if( ( fieldMask & checkMask ) != 0 )
                            {
                                if( results == null )
                                {
                                    results = new Collection<ValidationResult>();
                                }

                                // Each overlapping pair is reported once, against the earlier
                                // field in collection order.
                                results.Add( new ValidationResult( field,
                                    string.Format( CultureInfo.CurrentCulture,
                                        ChannelResources.BitFieldMasksOverlap,
                                        field.Name,
                                        checkField.Name ),
                                    ValidationSeverity.Error ) );
                            }

                            // Now check the items after it
                            for( int j = i + 1; j < itemsCopy.Length; j++ )
                            {
                                // Starts at i + 1 because the field at i was already compared
                                // above.
                                checkField = itemsCopy[j];

                                if( ( fieldMask & checkField.Bitmask ) != 0 )
                                {
                                    if( results == null )
                                    {
                                        results = new Collection<ValidationResult>();
                                    }

                                    results.Add( new ValidationResult( field,
                                        string.Format( CultureInfo.CurrentCulture,
                                            ChannelResources.BitFieldMasksOverlap,
                                            field.Name,
                                            checkField.Name ),
                                        ValidationSeverity.Error ) );
                                }
                            }
                        }
                    }
                }
            }

            // Callers always receive a sequence, never null.
            return results ?? Enumerable.Empty<ValidationResult>();
        }

        #endregion
    }
}
