using System;
using System.IO;

namespace DordaVio.Toolset.Setups.IO {
	/// <summary>
	/// Class that describes generic requirements for each setup/box.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Need setup element properties in all these classes")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class AnalogIORequirement : IORequirement {
		/// <summary>
		/// Format version written ahead of this class's fields; bump it whenever the field layout
		/// below changes, so that older streams can still be told apart on load.
		/// </summary>
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<AnalogIOTermination, AnalogIORequirement> s_termination=SetupElement.CreateProperty<AnalogIOTermination, AnalogIORequirement>(requirement=>requirement.Termination, new EnumData<AnalogIORequirement, AnalogIOTermination>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));

		private static readonly SmartProperty<int, AnalogIORequirement> s_terminationResistance = SetupElement.CreateProperty<int, AnalogIORequirement>(requirement => requirement.TerminationResistance, new PersistedIntegerData<AnalogIORequirement>((requirement, pullDown) => requirement.OnChanged(EventArgs.Empty)));

		/// <summary>
		/// Creates an instance of this class with the specified fixed requirements
		/// </summary>
		/// <param name="fixedRequirements">Which requirements are fixed (i.e. can't be modified in GUI)</param>
		protected AnalogIORequirement(FixedRequirements fixedRequirements) : base(fixedRequirements) { }

		/// <summary>
		/// Deserializes this requirement from the specified reader.
		/// </summary>
		/// <param name="reader"><see cref="BinaryReader"/> that stores the serialized value of this requirement</param>
		/// <exception cref="ArgumentNullException">The specified reader was <see langword="null"/></exception>
		/// <exception cref="IOException">The specified reader has a version number higher than the current version supported by this class</exception>
		protected override void Deserialize(BinaryReader reader) {
			// The null check comes before the version read so a missing reader fails with a clear
			// argument error instead of a null dereference.
			if (reader == null) throw new ArgumentNullException("reader");
			int version = reader.ReadInt32();
			// Streams from a newer format are refused outright, because the field layout after the
			// version is unknown to this class.
			if (version > s_currentVersion) throw new IOException(PersistenceVersionTooNew);
			// The base fields come first in the stream, then resistance, then termination; this
			// order must match Serialize exactly or every later field is misread.
			base.Deserialize(reader);
			s_terminationResistance.Read(this, reader);
			s_termination.Read(this, reader);
		}

		/// <summary>
		/// Serializes this requirement from the specified writer.
		/// </summary>
		/// <param name="writer"><see cref="BinaryWriter"/> in which to store the serialized value of this requirement</param>
		/// <exception cref="ArgumentNullException">The specified writer was <see langword="null"/></exception>
		protected override void Serialize(BinaryWriter writer) {
			if (writer == null) throw new ArgumentNullException("writer");
			// Mirrors Deserialize: version, base fields, resistance, termination. Any reordering
			// here breaks loading of saved data.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_terminationResistance.Write(this, writer);
			s_termination.Write(this, writer);
		}

		/// <summary>
		/// Gets/sets the desired resistance of the termination on this requirement
		/// </summary>
		public int TerminationResistance {
			get { return s_terminationResistance.GetValue(this); }
			set {
				// Read-only requirements reject edits here rather than silently ignoring them.
				if (IsReadOnly) throw new NotEditableException();
				s_terminationResistance.SetValue(this, value);
			}
		}

		/// <summary>
		/// Gets/sets the desired termination of this requirement
		/// </summary>
		public AnalogIOTermination Termination {
			get { return s_termination.GetValue(this); }
			set {
				if (IsReadOnly) throw new NotEditableException();
				s_termination.SetValue(this, value);
			}
		}

		#region Validation logic
		/// <summary>Invoked from OnValidate before any children are validated.</summary>
		protected override void OnValidate() {
			// Old errors for the resistance are cleared first so that a corrected value does not
			// keep reporting a stale error.
			ClearErrorsForProperty(s_terminationResistance);

			base.OnValidate();

			// A negative resistance is only an error while the requirement is enabled; zero is
			// accepted.
			if (IsEnabled && TerminationResistance < 0) AddErrorForProperty(s_terminationResistance, new ValidationResult(this, IOResources.PullUpDownResistanceMustBePositive, ValidationSeverity.Error));
		}
		#endregion

	}
}
