using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Annotations;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a <c>Variable</c> <see cref="Value" /> with a variable <see cref="Quantity" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class VariableQuantityValue : Value
    {
        #region Fields
        /// <summary>
        /// Written first by Serialize; Deserialize refuses any stream carrying a higher number.
        /// </summary>
        private const Int32 s_currentVersion = 1;
        /// <summary>
        /// Copied at construction so later changes to the caller's sequence do not affect this
        /// value.
        /// </summary>
        private readonly List<Quantity> m_allowedQuantities = new List<Quantity>();
        private readonly List<Quantity> m_disallowedQuantities = new List<Quantity>();
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Instantiates a new <see cref="VariableQuantityValue" />.
        /// </summary>
        /// <param name="dataType">The <see cref="DataType" />. May not be <c>null</c>.</param>
        /// <param name="allowedQuantities">The allowed <see cref="Quantity" />s. May not be <c>null</c>.</param>
        /// <param name="disallowedQuantities">
        /// The disallowed <see cref="Quantity" />s. May not be <c>null</c>.
        /// </param>
        public VariableQuantityValue([NotNull] DataType dataType,
            [NotNull] [ItemNotNull] IEnumerable<Quantity> allowedQuantities,
            [NotNull] [ItemNotNull] IEnumerable<Quantity> disallowedQuantities) :
            base(dataType, Quantity.Time)
        {
            // Null checks come after the base constructor has already run with Quantity.Time as
            // the starting quantity.
            if (allowedQuantities == null) throw new ArgumentNullException("allowedQuantities");
            if (disallowedQuantities == null) throw new ArgumentNullException("disallowedQuantities");

            m_allowedQuantities.AddRange(allowedQuantities);
            m_disallowedQuantities.AddRange(disallowedQuantities);
        }

        /// <summary>
        /// Instantiates a new <see cref="VariableQuantityValue" />.
        /// </summary>
        /// <param name="dataType">The <see cref="DataType" />. May not be <c>null</c>.</param>
        public VariableQuantityValue([NotNull] DataType dataType) :
            base(dataType, Quantity.Time)
        { }
        #endregion // Constructors

        /// <summary>
        /// Shared implementation of application state deserialization logic.
        /// </summary>
        /// <param name="reader">The binary reader. May not be <c>null</c>.</param>
        /// <exception cref="IOException">If <paramref name="reader" /> is <c>null</c>, or there was an
        ///     issue with the underlying <paramref name="reader" /> stream, or if the version number was
        ///     too new.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version must be read before base data, mirroring the order in Serialize;
            // swapping either side breaks existing streams.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        /// <summary>
        /// Shared implementation of application state serialization logic.
        /// </summary>
        /// <param name="writer">The binary writer. May not be <c>null</c>.</param>
        /// <exception cref="IOException">If <paramref name="writer" /> is <c>null</c>, or there was an
        ///     issue with the underlying <paramref name="writer" /> stream.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Written ahead of base data so Deserialize can check it before reading anything else.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
        }

        /// <summary>
        /// Gets or sets the <see cref="Quantity" />.
        /// </summary>
        public new Quantity Quantity
        {
            // Hides the base property to add a public setter; access through a base reference uses
            // the base member instead.
            get
            {
                return base.Quantity;
            }
            set
            {
                // Throws rather than silently ignoring the change when the value is not editable.
                if (IsEditable)
                {
                    base.Quantity = value;
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Gets the allowed <see cref="Quantity" /> collection.
        /// </summary>
        protected override IEnumerable<Quantity> AllowedQuantities
        {
            get
            {
                return m_allowedQuantities;
            }
        }

        /// <summary>
        /// Gets the disallowed <see cref="Quantity" /> collection.
        /// </summary>
        protected override IEnumerable<Quantity> DisallowedQuantities
        {
            get
            {
                return m_disallowedQuantities;
            }
        }

        /// <summary>
        /// Performs a data type change, creating a new instance that is a copy of <paramref name="existing" />
        /// but with <paramref name="dataType" /> instead of the existing data type.
        /// </summary>
        /// <param name="existing">The value to copy. May be <c>null</c>.</param>
        /// <param name="dataType">The new data type. May not be <c>null</c>.</param>
        /// <returns>A new instance representing the copy, or <c>null</c> if <paramref name="existing" />
        /// was <c>null</c>, but will be the same instance if the <paramref name="dataType" /> was
        /// unchanged.</returns>
        public static VariableQuantityValue ChangeDataType(VariableQuantityValue existing, DataType dataType)
        {
            // Returned unchanged when existing is null or the data type already matches, so
            // callers can get back the same instance.
            VariableQuantityValue newInstance = existing;

            if (existing != null && existing.DataType != dataType)
            {
                // Contents is captured before the new instance is built and reapplied afterwards.
                Double contents = existing.Contents;

                // The new instance starts at Quantity.Time and takes the allowed and disallowed
                // lists from existing.
                newInstance = new VariableQuantityValue(dataType, existing.AllowedQuantities, existing.DisallowedQuantities);

                newInstance.Contents = contents;
                // Quantity is set before Unit, so the unit is applied after the quantity is in
                // place; the Quantity setter throws if the new instance is not editable.
                newInstance.Quantity = existing.Quantity;
                newInstance.Unit = existing.Unit;
            }

            return newInstance;
        }
    }
}
