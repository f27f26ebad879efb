using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides persisted data for setup element properties when the data type is an enumeration.
    /// </summary>
    /// <typeparam name="TSetupElement">
    /// The type of setup element that encloses the property.
    /// </typeparam>
    /// <typeparam name="TEnum">
    /// The type of the enumeration the data represents.
    /// </typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EnumData<TSetupElement, TEnum> : PersistedSmartPropertyData<TSetupElement, TEnum>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Runs once per closed generic type. A non-enum TEnum fails on first use of that type and
        /// surfaces as TypeInitializationException.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        static EnumData()
        {
            if (!typeof(TEnum).IsEnum)
            {
                throw new NotSupportedException("The specified type parameter is not an enumeration");
            }
        }

        /// <inheritdoc/>
        public EnumData(Action<TSetupElement, TEnum> notify, ValueValidation<TEnum, TSetupElement> validation)
            : base(notify, validation)
        { }

        /// <inheritdoc/>
        public EnumData(Action<TSetupElement, TEnum> notify)
            : base(notify, new EnumValidation<TEnum, TSetupElement>())
        {
        }

        /// <summary>
        /// Initializes a new instance with no change notification; values outside the enumeration are invalid.
        /// </summary>
        public EnumData()
            : base(new EnumValidation<TEnum, TSetupElement>())
        {
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static new TEnum Read(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Reads exactly one Int32, matching Write. The cast through object is an unboxing
            // cast, so TEnum needs an int underlying type for it to succeed.
            return (TEnum)(object)reader.ReadInt32();
        }

        /// <inheritdoc/>
        protected override void Read(SmartProperty<TEnum, TSetupElement> property, TSetupElement parent, BinaryReader reader)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            property.SetValue(parent, EnumData<TSetupElement, TEnum>.Read(reader));
        }

        /// <inheritdoc/>
        protected override void Write(BinaryWriter writer, TEnum data)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Stored as its numeric Int32 value. Renumbering TEnum members changes the meaning of
            // data already persisted.
            writer.Write((Int32)(object)data);
        }
    }
}
