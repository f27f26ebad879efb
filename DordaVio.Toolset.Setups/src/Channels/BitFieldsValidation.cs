/*
 * Builds list validation for a parent's bit fields: unique names, unique abbreviated names,
 * optionally at least one field, non-overlapping masks, and masks that fit the data type. Each
 * field added to the list gets one handler, so that edits to its name, abbreviation, bitmask or
 * enabled state revalidate the parent. The ChangeHandlers dictionary, keyed by field, keeps that
 * delegate so removal detaches the same instance.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Properties;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Validates a collection of BitFields.
    /// </summary>
    /// <typeparam name="TParent">Type of parent object to contain the validation.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class BitFieldsValidation<TParent> : ListValidation<BitField, TParent>
        where TParent : SetupElement, IBitFieldCollectionOwner
    {
        /// <summary>
        /// Initializes a new instance of the BitFieldsValidation class.
        /// </summary>
        public BitFieldsValidation()
            : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the BitFieldsValidation class.
        /// </summary>
        /// <param name="addMinimumItemCount">True to add a validation to ensure the 
        /// list has a minimum item count of 1, otherwise false.</param>
        public BitFieldsValidation(bool addMinimumItemCount)
        {
            // Each validator gets a selector that returns the key to compare; here it is the full
            // name.
            AddValidator(new AllUniqueValidator<BitField, string, TParent>(
                delegate(BitField field)
                {
                    return field.Name;
                },
                ChannelResources.AllBitFieldsMustHaveUniqueNames));

            AddValidator(new AllUniqueValidator<BitField, string, TParent>(
                delegate(BitField field)
                {
                    return field.AbbreviatedName;
                },
                ChannelResources.AllBitFieldsMustHaveUniqueAbbreviatedNames));

            // The parameterless constructor passes true, so by default an empty list is an error.
            if (addMinimumItemCount)
            {
                AddValidator(new MinimumItemCountValidator<BitField, TParent>(1, 
                    ChannelResources.BitFieldChannelMustContainAtLeastOneBitField));
            }

            AddValidator(new NonOverlappingMaskValidator<TParent>());
            AddValidator(new BitFieldMaskDataTypeValidator<TParent>());

            AddChangeHandler = delegate(BitField field, TParent parent)
            {
                // This guard prevents a second subscription when the same field is added twice,
                // which would otherwise revalidate twice per change.
                if (!ChangeHandlers.ContainsKey(field))
                {
                    // The handler captures the parent given at add time, so later edits revalidate
                    // that parent.
                    EventHandler handler = delegate
                    {
                        Revalidate(parent);
                    };

                    field.NameChanged += handler;
                    field.AbbreviatedNameChanged += handler;
                    field.BitmaskChanged += handler;
                    field.IsEnabledChanged += handler;
                    ChangeHandlers.Add(field, handler);
                }
            };

            RemoveChangeHandler = delegate(BitField field, TParent parent)
            {
                EventHandler handler;

                // Removing a field that was never added does nothing.
                if (ChangeHandlers.TryGetValue(field, out handler))
                {
                    field.NameChanged -= handler;
                    field.AbbreviatedNameChanged -= handler;
                    field.BitmaskChanged -= handler;
                    field.IsEnabledChanged -= handler;
                    // Dropping the dictionary entry lets a later add subscribe the field again.
                    ChangeHandlers.Remove(field);
                }
            };
        }
    }
}
