using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// A value of the multiplex identifier of a packet that selects a multiplex sequence.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class SequenceIdentifier : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<int, SequenceIdentifier> s_value =
			CreateProperty(identifier => identifier.Value, new PersistedIntegerData<SequenceIdentifier>((identifier, value) => identifier.OnValueChanged(EventArgs.Empty)));
		private static readonly SmartProperty<bool, SequenceIdentifier> s_isEditable =
			CreateHiddenProperty(new SmartPropertyData<SequenceIdentifier, bool>());

		private int m_numberOfStates;

		internal SequenceIdentifier(int numberOfStates)
		{
			m_numberOfStates = numberOfStates;
			s_isEditable.SetValue(this, true);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_value.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_value.Write(this, writer);
		}

		/// <summary>Gets or sets the value of the multiplex identifier.</summary>
		public int Value
		{
			get => s_value.GetValue(this);
			set
			{
				if (!IsEditable)
					throw new NotEditableException();
				s_value.SetValue(this, value);
			}
		}

		public event EventHandler ValueChanged;

		private void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);

		/// <summary>Gets a value indicating whether the value can be changed.</summary>
		public bool IsEditable
		{
			get => !LockedByParent && s_isEditable.GetValue(this);
			internal set => s_isEditable.SetValue(this, value);
		}

		internal void UpdateNumberOfStates(int numberOfStates)
		{
			m_numberOfStates = numberOfStates;
			s_value.Revalidate(this);
		}

		protected override void OnValidate()
		{
			base.OnValidate();
			if (Value < 0)
				AddErrorForProperty(s_value, new ValidationResult(this, StreamsResources.SequenceIdentfiersMustBePositive, ValidationSeverity.Error));
			else if (Value >= m_numberOfStates)
				AddErrorForProperty(s_value, new ValidationResult(this, StreamsResources.IdValueTooLarge, ValidationSeverity.Error));
		}
	}

	/// <summary>
	/// The identifier values that select a multiplex sequence.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class SequenceIdentifierCollection : SetupElementCollection<SequenceIdentifier, MultiplexSequence>
	{
		private int m_numberOfStates;

		internal SequenceIdentifierCollection(int numberOfStates, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
			: base(false, onCollectionChanged)
		{
			m_numberOfStates = numberOfStates;
		}

		/// <summary>Adds an identifier with the lowest value not used in the sequence.</summary>
		public SequenceIdentifier Add()
		{
			if (IsReadOnly)
				throw new NotEditableException();
			var identifier = CreateItem();
			var value = 0;
			while (this.Any(existing => existing.Value == value))
				value++;
			using (GetUndoToken(StreamsResources.AddPacketContentUndoToken))
			{
				identifier.Value = value;
				AddItem(identifier);
			}
			return identifier;
		}

		internal void UpdateNumberOfStates(int numberOfStates)
		{
			m_numberOfStates = numberOfStates;
			foreach (var identifier in this)
				identifier.UpdateNumberOfStates(numberOfStates);
		}

		protected override SequenceIdentifier CreateItem()
		{
			return new SequenceIdentifier(m_numberOfStates);
		}
	}
}
