using System;
using System.IO;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups
{
    /// <summary>Represents an object used to define coupling setup element data items.</summary>
    /// <typeparam name="TSetupElement">The type of <see cref="SetupElement"/> that hosts the data.</typeparam>
    /// <typeparam name="TData">The type of <see cref="SetupElement"/> attached to the parent data <typeparamref name="TSetupElement"/>.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SetupElementData<TSetupElement, TData> : PersistedSetupElementSmartPropertyData<TSetupElement, TData>
        where TSetupElement : SetupElement
        where TData : SetupElement
    {
        /// <summary>Initializes a new unlocked <see cref="SetupElementData{TSetupElement,TData}"/> instance.</summary>
        public SetupElementData()
        {
        }

        /// <summary>Initializes a new unlocked <see cref="SetupElementData{TSetupElement,TData}"/> instance.</summary>
        /// <param name="notify"/>
        public SetupElementData(Action<TSetupElement, TData> notify)
            : base(notify)
        {
        }

        /// <summary>Initializes a new locked <see cref="SetupElementData{TSetupElement,TData}"/> instance.</summary>
        /// <param name="validation">The value of the <see cref="SmartPropertyData{TSetupElement,TData}.Validation"/> property.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="validation"/> is <c>null</c>.</exception>
        /// <inheritdoc/>
        public SetupElementData(ValueValidation<TData, TSetupElement> validation)
            : base(validation)
        {
        }

        /// <inheritdoc/>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="validation"/> is <c>null</c>.</exception>
        /// <inheritdoc/>
        public SetupElementData(Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation)
            : base(notify, validation)
        {
        }

        /// <summary>Loads a setup element optimally.</summary>
        /// <param name="data">The setup element into which to store the read data (must not be <c>null</c>).</param>
        /// <param name="reader">The binary reader.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="data"/> is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="reader"/> is <c>null</c>.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static void Read(TData data, BinaryReader reader)
        {
            // Loads straight into the given element, so the caller must supply an existing
            // instance.
            Load(data, reader);
        }

        /// <summary>Gets the setup element data into a reader context.</summary>
        /// <param name="property">The property being read.</param>
        /// <param name="parent">The instance whose property value should be updated.</param>
        /// <param name="reader">The binary reader.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="property"/> is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="parent"/> is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="reader"/> is <c>null</c>.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, BinaryReader reader)
        {
            // All three arguments are checked before any reading so a failed call consumes nothing
            // from the stream.
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // The value is loaded in place into the element the property already holds, so the
            // property must return a non-null element before reading.
            TData value = property.GetValue(parent);
            Load(value, reader);
        }

        /// <summary>Persists the data in this collection into a context.</summary>
        /// <param name="writer">The binary writer.</param>
        /// <param name="data">The data object.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="writer"/> is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="data"/> is <c>null</c>.</exception>
        protected override void Write(BinaryWriter writer, TData data)
        {
            // Both arguments are checked before anything is written so a failed call leaves the
            // stream unchanged.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The element writes its own state; Read must later consume it with Load in the same
            // order.
            Persist(writer, data);
        }
    }
}
