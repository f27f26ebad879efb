using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace DordaVio.Toolset.Setups.Channels
{
	/// <summary>
	/// One named value of a bit field, with the colour it is shown in.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldEntry : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<string, BitFieldEntry> s_name =
			CreateProperty(entry => entry.Name, new PersistedStringData<BitFieldEntry>((entry, name) => entry.OnNameChanged(EventArgs.Empty)));
		private static readonly SmartProperty<uint, BitFieldEntry> s_value =
			CreateProperty(entry => entry.Value, new PersistedUnsignedIntegerData<BitFieldEntry>((entry, value) => entry.OnValueChanged(EventArgs.Empty)));
		private static readonly SmartProperty<Color, BitFieldEntry> s_color =
			CreateProperty(entry => entry.Color, new PersistedColorData<BitFieldEntry>((entry, color) => entry.OnColorChanged(EventArgs.Empty)));

		internal BitFieldEntry()
		{
			s_name.SetValue(this, string.Empty);
			s_color.SetValue(this, Colors.Transparent);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_name.Read(this, reader);
			s_value.Read(this, reader);
			s_color.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_name.Write(this, writer);
			s_value.Write(this, writer);
			s_color.Write(this, writer);
		}

		/// <summary>Gets or sets the name of the value.</summary>
		public string Name
		{
			get => s_name.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				using (GetUndoToken(ChannelResources.SetBitFieldEntryUndoToken))
					s_name.SetValue(this, value ?? string.Empty);
			}
		}

		/// <summary>Gets or sets the value (within the mask of the bit field).</summary>
		public uint Value
		{
			get => s_value.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				using (GetUndoToken(ChannelResources.SetBitFieldEntryUndoToken))
					s_value.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the colour the value is shown in.</summary>
		public Color Color
		{
			get => s_color.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				using (GetUndoToken(ChannelResources.SetBitFieldEntryUndoToken))
					s_color.SetValue(this, value);
			}
		}

		public event EventHandler NameChanged;

		public event EventHandler ValueChanged;

		public event EventHandler ColorChanged;

		protected virtual void OnNameChanged(EventArgs e) => NameChanged?.Invoke(this, e);

		protected virtual void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);

		protected virtual void OnColorChanged(EventArgs e) => ColorChanged?.Invoke(this, e);

		protected override void OnValidate()
		{
			base.OnValidate();
			if (string.IsNullOrEmpty(Name))
				AddErrorForProperty(s_name, new ValidationResult(this, ChannelResources.BitFieldEntryNameCannotBeEmpty, ValidationSeverity.Error));
			if (Parent is BitField field && (Value & ~field.Bitmask) != 0)
				AddErrorForProperty(s_value, new ValidationResult(this, ChannelResources.BitFieldEntryValueNotMaskedByBitField, ValidationSeverity.Error));
		}
	}

	/// <summary>
	/// The entries of a bit field; the entries of a bit field of a math channel are math bit field entries.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class BitFieldEntryCollection : SetupElementCollection<BitFieldEntry, BitField>
	{
		private readonly bool m_isMath;

		internal BitFieldEntryCollection(bool isMath)
			: base(true)
		{
			m_isMath = isMath;
		}

		/// <summary>Adds an entry with the next free value.</summary>
		public BitFieldEntry Add(string name)
		{
			var value = this.Any() ? this.Max(entry => entry.Value) + 1 : 0;
			return Add(name, value, Colors.Transparent);
		}

		/// <summary>Adds an entry.</summary>
		public BitFieldEntry Add(string name, uint value, Color color)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));
			if (IsReadOnly)
				throw new NotEditableException();
			var entry = CreateItem();
			using (GetUndoToken(ChannelResources.AddBitFieldEntryUndoToken))
			{
				entry.Name = name;
				entry.Value = value;
				entry.Color = color;
				AddItem(entry);
			}
			return entry;
		}

		protected override BitFieldEntry CreateItem()
		{
			return m_isMath ? new MathBitFieldEntry() : new BitFieldEntry();
		}

		protected override string GetChildName(BitFieldEntry item) => item.Name;
	}

	/// <summary>
	/// A requirement for a bit field channel that has a given bit field holding a given entry.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldEntryRequirement : ResourceRequirement<BitFieldChannel>
	{
		private string m_bitField;
		private string m_bitFieldEntry;

		public BitFieldEntryRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
			: base(UsageRestrictions.None, validation, fixedRequirements)
		{
		}

		/// <summary>Gets or sets the key of the required channel.</summary>
		public ChannelKey Key
		{
			get => ResourceKey as ChannelKey;
			set => ResourceKey = value;
		}

		/// <summary>Gets or sets the name of the bit field the channel must have.</summary>
		public string BitField
		{
			get => m_bitField;
			set
			{
				if (m_bitField != value)
				{
					m_bitField = value;
					OnChanged(EventArgs.Empty);
					Setup?.Revalidate(this);
				}
			}
		}

		/// <summary>Gets or sets the name of the entry the bit field must have.</summary>
		public string BitFieldEntry
		{
			get => m_bitFieldEntry;
			set
			{
				if (m_bitFieldEntry != value)
				{
					m_bitFieldEntry = value;
					OnChanged(EventArgs.Empty);
					Setup?.Revalidate(this);
				}
			}
		}

		public override System.Collections.Generic.IEnumerable<ValidationResult> ValidateResource(Resource resource)
		{
			var channel = resource as BitFieldChannel;
			if (channel != null && !string.IsNullOrEmpty(BitField))
			{
				var field = channel.BitFields.FirstOrDefault(bitField => bitField.Name == BitField);
				if (field == null || (!string.IsNullOrEmpty(BitFieldEntry) && !field.Entries.Any(entry => entry.Name == BitFieldEntry)))
					yield return new ValidationResult(this, ChannelResources.BitFieldChannelDoesNotContainEntry, ValidationSeverity.Error);
			}
		}

		protected override string GetWrongResourceTypeErrorMessage(Resource resource)
		{
			return string.Format(CultureInfo.CurrentCulture, ChannelResources.ResourceIsNotABitFieldChannel, resource.Name);
		}
	}
}
