/*
 * Holds one named variable of a variable-math channel: its name, an optional user unit and an
 * optional snapshot channel key, each stored in a static smart property. Three hidden properties
 * hold a snapshot requirement, an input-variable requirement and a locked latched channel, all
 * derived from the visible values. Changing the snapshot raises SnapshotChanged, copies the key
 * into the snapshot requirement and rebuilds the parent's offset channel and this input's latched
 * channel. The parent must be a SensorChannel, and a resolver must be set through
 * SetVariableResolver before UpdateInputVariable runs.
 */
namespace DordaVio.Toolset.Setups.Sensors
{
	using System;
	using System.IO;
	using System.Threading;

	using DordaVio.Toolset.Setups.Channels;
	using DordaVio.Toolset.Setups.Latches;

	/// <summary>
	///		An input to a math channel of type <see cref="MathOperation.VariableMath"/>.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class VariableMathInputData : MathInputData
	{
		/// <summary>
		/// Deserialize accepts versions 1 to 3: version 1 holds only the name, 2 adds the snapshot
		/// and 3 adds the user unit, while Serialize always writes all three fields at version 3.
		/// </summary>
		private const int s_currentVersion = 3;

		private EventHandler m_snapshotChanged;

		/// <summary>
		/// Unlike s_snapshot, a change of name or unit runs no callback here.
		/// </summary>
		private static readonly SmartProperty<string, VariableMathInputData>
			s_name = CreateProperty<string, VariableMathInputData>(
				inputData => inputData.Name,
				new PersistedStringData<VariableMathInputData>(
					(inputData, newName) => {}));

		private static readonly SmartProperty<string, VariableMathInputData>
			s_userUnit = CreateProperty<string, VariableMathInputData>(
				inputData => inputData.UserUnit,
				new PersistedStringData<VariableMathInputData>(
					(inputData, unit) => {}));

		/// <summary>
		/// A change of snapshot raises SnapshotChanged and then copies the new key into the
		/// snapshot requirement.
		/// </summary>
		private static readonly SmartProperty<ChannelKey, VariableMathInputData>
			s_snapshot = CreateProperty<ChannelKey, VariableMathInputData>(
				inputData => inputData.Snapshot,
				new ResourceKeyData<VariableMathInputData, ChannelKey>(
					(inputData, snapshot) => inputData.OnSnapshotChanged(EventArgs.Empty)));

		private static readonly SmartProperty<ChannelRequirement, VariableMathInputData>
			s_snapshotChannelRequirement = CreateHiddenProperty<ChannelRequirement, VariableMathInputData>(new SmartPropertyData<VariableMathInputData, ChannelRequirement>());

		private static readonly SmartProperty<LatchedChannel, VariableMathInputData>
			s_latchedChannel = CreateHiddenProperty<LatchedChannel, VariableMathInputData>(new SmartPropertyData<VariableMathInputData, LatchedChannel>());

		private static readonly SmartProperty<ChannelRequirement, VariableMathInputData>
			s_inputVariableRequirement = CreateHiddenProperty<ChannelRequirement, VariableMathInputData>(new SmartPropertyData<VariableMathInputData, ChannelRequirement>());

		private Func<string, ChannelKey> m_resolveVariable;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static VariableMathInputData()
		{
			// Static field initializers run before this body, so all three properties already
			// exist when they are linked.
			s_snapshot.LinkErrorsFrom(s_snapshotChannelRequirement);
			s_snapshot.LinkErrorsFrom(s_latchedChannel);
		}

		internal VariableMathInputData()
		{
			// The requirement must exist before the public constructors set Quantity and call
			// UpdateQuantityRequirement, which writes into this object.
			s_snapshotChannelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
			{
				Quantity = Quantity,
				QuantityConstraintApplies = true
			});
			// Its key stays unset until SetVariableResolver supplies a resolver and calls
			// UpdateInputVariable.
			s_inputVariableRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, 0));
		}

		/// <summary>
		///		Initializes a new instance of the <see cref="VariableMathInputData"/> class.
		/// </summary>
		/// <param name="name">The name of the input.</param>
		/// <param name="quantity">The quantity of the input.</param>
		public VariableMathInputData(string name, Quantity quantity)
			: this()
		{
			Quantity = quantity;
			UpdateQuantityRequirement();

			s_name.SetValue(this, name);
			// With an unknown quantity the unit falls back to "user"; the other constructor takes
			// the unit from its caller.
			if (Quantity == Quantity.Unknown)
			{
				s_userUnit.SetValue(this, "user");
			}
		}

		/// <summary>
		///		Initializes a new instance of the <see cref="VariableMathInputData"/> class.
		/// </summary>
		/// <param name="name">The name of the input.</param>
		/// <param name="unit">The unit of the input.</param>
		public VariableMathInputData(string name, string unit)
			: this()
		{
			Quantity = Quantity.Unknown;
			UpdateQuantityRequirement();

			s_name.SetValue(this, name);
			s_userUnit.SetValue(this, unit);
		}

		/// <summary>
		///		Deserializes data in the specified reader.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <exception cref="IOException">The reader contains too new a version.</exception>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			// The version comes first because Serialize writes it before the base data.
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new IOException(PersistenceVersionTooNew);
			}

			base.Deserialize(reader);

			s_name.Read(this, reader);
			// For example, version 2 reads the name and the snapshot but no unit, so UserUnit
			// keeps the value it had before.
			if (version > 1)
			{
				s_snapshot.Read(this, reader);
				if (version > 2)
				{
					s_userUnit.Read(this, reader);
				}
			}

			// The requirement's quantity is refreshed from Quantity once all fields have been
			// read.
			UpdateQuantityRequirement();
		}

		/// <summary>
		///		Serializes the value of this instance to the specified writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			// The fields are written in the order Deserialize reads them, and that order must stay
			// in step with it.
			writer.Write(s_currentVersion);
			base.Serialize(writer);

			s_name.Write(this, writer);
			s_snapshot.Write(this, writer);
			s_userUnit.Write(this, writer);
		}

		/// <summary>
		///		Gets the name.
		/// </summary>
		public string Name
		{
			get
			{
				return s_name.GetValue(this);
			}
		}

		/// <summary>
		///		Gets the unit.
		/// </summary>
		public string UserUnit
		{
			get
			{
				return s_userUnit.GetValue(this);
			}
		}

		/// <summary>
		///		Gets the input variable.
		/// </summary>
		public ChannelKey Input
		{
			get
			{
				// Resolves through the parent channel rather than through m_resolveVariable, so
				// Parent must be a SensorChannel here.
				SensorChannel channel = Parent as SensorChannel;
				return channel.ResolveVariable(Name);
			}
		}

		/// <summary>
		///		Gets or sets the snapshot.
		/// </summary>
		/// <exception cref="NotEditableException">The setter was called on a locked element.</exception>
		public ChannelKey Snapshot
		{
			get
			{
				return s_snapshot.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// An equal key does nothing: no undo entry is made and no channels are recreated.
				if (!ResourceKeyComparer<ChannelKey>.Default.Equals(s_snapshot.GetValue(this), value))
				{
					// The undo token groups the new value and both rebuilt channels into a single
					// step.
					using (GetUndoToken(SensorResources.SetOffsetUndoToken))
					{
						s_snapshot.SetValue(this, value);
						CreateOffsetChannel();
						CreateLatchedChannel();
					}
				}
			}
		}

		/// <summary>
		///		Occurs when the <see cref="Snapshot"/> changes.
		/// </summary>
		public event EventHandler SnapshotChanged
		{
			add
			{
				// Retries CompareExchange until no other thread has replaced the delegate between
				// the read and the swap.
				EventHandler snapshotChanged = m_snapshotChanged;
				EventHandler prior;
				do
				{
					prior = snapshotChanged;
					EventHandler comb = (EventHandler)Delegate.Combine(prior, value);
					snapshotChanged = Interlocked.CompareExchange(ref m_snapshotChanged, comb, prior);
				}
				while (snapshotChanged != prior);
			}

			remove
			{
				EventHandler snapshotChanged = m_snapshotChanged;
				EventHandler prior;
				do
				{
					prior = snapshotChanged;
					EventHandler comb = (EventHandler)Delegate.Remove(prior, value);
					snapshotChanged = Interlocked.CompareExchange(ref m_snapshotChanged, comb, prior);
				}
				while (snapshotChanged != prior);
			}
		}

		private void OnSnapshotChanged(EventArgs args)
		{
			if (m_snapshotChanged != null)
			{
				m_snapshotChanged(this, args);
			}

			// The requirement key is updated after the handlers have run.
			UpdateSnapshotRequirements();
		}

		private void UpdateSnapshotRequirements()
		{
			s_snapshotChannelRequirement.GetValue(this).Key = Snapshot;
		}

		private void UpdateQuantityRequirement()
		{
			s_snapshotChannelRequirement.GetValue(this).Quantity = Quantity;
		}

		private void CreateOffsetChannel()
		{
			SensorChannel channel = Parent as SensorChannel;
			channel.CreateOffsetChannel();
		}

		private void CreateLatchedChannel()
		{
			// A null snapshot stores a null latched channel, which replaces any channel made
			// earlier.
			LatchedChannel channel = null;
			ChannelKey snapshot = Snapshot;
			if (snapshot != null)
			{
				// The default latch value is fetched from the parent each time the lambda runs,
				// not when the channel is built.
				channel = new LatchedChannel(() => ((SensorChannel)Parent).GetDefaultLatchValue(this))
				{
					Input = Input
				};
				// Locked only after Input is assigned, since a locked channel may refuse edits.
				channel.Lock();
			}

			s_latchedChannel.SetValue(this, channel);
		}

		/// <summary>
		///		Called when this instance has been initialized.
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			// Builds the same derived channels as the Snapshot setter, once this element is
			// initialized.
			CreateOffsetChannel();
			CreateLatchedChannel();
		}

		/// <summary>
		///		Allows derived classes to validate this instance.
		/// </summary>
		protected override void OnValidate()
		{
			base.OnValidate();

			// Errors are cleared first so that repeated validation does not pile up duplicates.
			ClearErrorsForProperty(s_name);
			if (string.IsNullOrEmpty(Name))
			{
				AddErrorForProperty(s_name, new ValidationResult(this, SensorResources.EmptyVariableError, ValidationSeverity.Error));
			}
		}

		internal void UpdateInputVariable()
		{
			// m_resolveVariable must be set first; SetVariableResolver does this and then calls
			// this method.
			s_inputVariableRequirement.GetValue(this).Key = m_resolveVariable(Name);
		}

		internal void SetVariableResolver(Func<string, ChannelKey> resolveVariable)
		{
			m_resolveVariable = resolveVariable;
			UpdateInputVariable();
		}
	}
}
