/*
 * Persists unsigned 32-bit setup properties in binary form for the base persistence class, with
 * the overridden Read and Write as a matching pair: each value takes exactly four bytes.
 */
namespace DordaVio.Toolset.Setups
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class PersistedUnsignedIntegerData<TSetupElement> : DordaVio.Toolset.Setups.PersistedSmartPropertyData<TSetupElement, uint> where TSetupElement : DordaVio.Toolset.Setups.SetupElement
	{
		public PersistedUnsignedIntegerData(System.Action<TSetupElement, uint> notify) : base(notify)
		{
		}
		
		/// <summary>
		/// Same as the callback-only constructor, but also hands the validation to the base class
		/// unchanged.
		/// </summary>
		public PersistedUnsignedIntegerData(System.Action<TSetupElement, uint> notify, DordaVio.Toolset.Setups.ValueValidation<uint, TSetupElement> validation) : base(notify, validation)
		{
		}
		
		/// <summary>
		/// Decodes four bytes as a little-endian uint and throws EndOfStreamException if fewer
		/// remain.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
		public static uint Read(System.IO.BinaryReader reader)
		{
			return reader.ReadUInt32();
		}
		
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Read(DordaVio.Toolset.Setups.SmartProperty<uint, TSetupElement> property, TSetupElement parent, System.IO.BinaryReader reader)
		{
			// Routes through the static Read so both decode paths agree, then stores the result on
			// parent.
			property.SetValue(parent, DordaVio.Toolset.Setups.PersistedUnsignedIntegerData<TSetupElement>.Read(reader));
		}
		
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Write(System.IO.BinaryWriter writer, uint data)
		{
			// Writes the matching four little-endian bytes, so 258 becomes 02 01 00 00 and reads
			// back as 258.
			writer.Write(data);
		}
	}
}
