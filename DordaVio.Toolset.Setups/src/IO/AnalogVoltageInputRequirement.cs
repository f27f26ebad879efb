using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.IO {
	/// <summary>
	/// Voltage input type that checks requirements for individual analog voltage inputs
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class AnalogVoltageInputRequirement : ResourceRequirement<AnalogVoltageInput> {
		/// <summary>
		/// Version 2 added the sensor type; version 1 streams are still read, but without one.
		/// </summary>
		private const int s_currentVersion = 2;
		private static readonly SmartProperty<AnalogVoltageSensorType, AnalogVoltageInputRequirement> s_sensorType = SetupElement.CreateProperty<AnalogVoltageSensorType, AnalogVoltageInputRequirement>(requirement => requirement.SensorType, new EnumData<AnalogVoltageInputRequirement, AnalogVoltageSensorType>((requirement, value) => requirement.OnChanged(EventArgs.Empty)));

		/// <summary>
		/// Constructs a new instance of this class
		/// </summary>
		/// <remarks><see cref="SensorType"/> is initialized to <see cref="AnalogVoltageSensorType.Standard"/></remarks>
		/// <param name="validation">Key-validations to perform when validating an examined voltage input</param>
		/// <param name="fixedRequirements">Fixed requirements</param>
		public AnalogVoltageInputRequirement(KeyValidation validation = KeyValidation.None, FixedRequirements fixedRequirements = FixedRequirements.None) : base(UsageRestrictions.None, validation, fixedRequirements) {
			// Set explicitly so that new requirements start at Standard, matching the default
			// sensor type list used for inputs.
			s_sensorType.SetValue(this, AnalogVoltageSensorType.Standard);
		}

		/// <summary>
		/// Deserializes the contents of this setup element from the specified reader
		/// </summary>
		/// <remarks>Any existing class content is removed</remarks>
		/// <exception cref="IOException">The data in the stream is corrupt</exception>
		/// <exception cref="ArgumentNullException">The specified reader is <see langword="null"/></exception>
		protected override 	void Deserialize(BinaryReader reader) {
			if (reader == null) throw new ArgumentNullException("reader");
			int version = reader.ReadInt32();
			if (version > s_currentVersion) throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			// For version 1 data the sensor type is not read, so it keeps the constructor's
			// Standard value or any earlier value. The input class instead resets it.
			if (version > 1) {
				s_sensorType.Read(this, reader);
			}
		}

		/// <summary>
		/// Serializes the contents of this setup element to the specified writer
		/// </summary>
		/// <exception cref="ArgumentNullException">The specified writer is <see langword="null"/></exception>
		protected override void Serialize(BinaryWriter writer) {
			if (writer == null) throw new ArgumentNullException("writer");
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			// The sensor type is written after the base content to match the read order in
			// Deserialize.
			s_sensorType.Write(this, writer);
		}
		#region Key
		/// <summary>
		/// Gets/sets the key that is the criteria for selecting resources
		/// </summary>
		public InputKey Key {
			get { return ResourceKey as InputKey; }
			set { ResourceKey = value; }
		}
		#endregion

		#region SensorType
		/// <summary>
		/// Gets/sets the expected type of sensor that is connected to this input
		/// </summary>
		public AnalogVoltageSensorType SensorType {
			get { return s_sensorType.GetValue(this); }
			set {
				if (IsReadOnly) throw new NotEditableException();
				s_sensorType.SetValue(this, value);
			}
		}
		#endregion

		/// <summary>
		/// Gets the error message to display when a resource that is not an <see cref="AnalogVoltageInput"/> is validated against this requirement.
		/// </summary>
		/// <param name="resource">Resource that could not be used/validated by this requirement</param>
		/// <returns>
		/// Message to display when a resource cannot be validated against this requirement (never <see langword="null"/>)
		/// </returns>
		/// <exception cref="ArgumentNullException">The specified resource was <see langword="null"/></exception>
		protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
			if (resource == null) throw new ArgumentNullException("resource");
			return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotAnAnalogVoltageInput, resource.Name);
		}

		/// <summary>
		/// Gets the display name of the type of resources that this requirement requires
		/// </summary>
		protected override string GetResourceTypeDisplayName() {
			// The type of InputKey is passed, not the requirement's own type, so the text shown
			// names input keys.
			return InputKey.GetTypeDisplayName(typeof(InputKey));
		}

		/// <summary>
		/// Checks this requirement against the specified resource.
		/// </summary>
		/// <param name="resource">The resource to check against this requirement.</param>
		/// <returns>A collection, which, if empty, indicates that all requirements are satisfied by the specified resource. Otherwise, the collection will contain the validation results that were found (never <see langword="null"/>)</returns>
		/// <exception cref="ArgumentNullException">The specified resource was <see langword="null"/></exception>
		public override IEnumerable<ValidationResult> ValidateResource(Resource resource) {
			if (resource == null) throw new ArgumentNullException("resource");

			List<ValidationResult> results = new List<ValidationResult>();

			// Resources of the wrong type give no result here; the base class reports them through
			// GetWrongResourceTypeErrorMessage.
			AnalogVoltageInput input = resource as AnalogVoltageInput;
			// Sensor types must match exactly, and the result is attached to Parent. A mismatch is
			// reported as an error, not a warning.
			if (input != null && input.SensorType != SensorType) results.Add(new ValidationResult(Parent, string.Format(CultureInfo.CurrentCulture, IOResources.SensorTypeIncompatibleWithInput, input.Name, SensorType), ValidationSeverity.Error));
			return results;
		}
	}
}
