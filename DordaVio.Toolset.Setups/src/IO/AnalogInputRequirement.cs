using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.IO {
	/// <summary>
	/// Class that describes requirements for an individual analog input
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Need setup element properties in all these classes")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class AnalogInputRequirement : AnalogIORequirement {
		/// <summary>
		/// Separate from the base class version: each level in the hierarchy writes and checks its
		/// own version number.
		/// </summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// Creates an instance of this class with the specified device and fixed requirements
		/// </summary>
		/// <param name="fixedRequirements">Which requirements are fixed (i.e. can't be modified in GUI)</param>
		public AnalogInputRequirement(FixedRequirements fixedRequirements) : base(fixedRequirements) { }

		/// <summary>
		/// Deserializes this requirement from the specified reader.
		/// </summary>
		/// <param name="reader"><see cref="BinaryReader"/> that stores the serialized value of this requirement</param>
		/// <exception cref="ArgumentNullException">The specified reader was <see langword="null"/></exception>
		/// <exception cref="IOException">The specified reader has a version number higher than the current version supported by this class</exception>
		protected override void Deserialize(BinaryReader reader) {
			if (reader == null) throw new ArgumentNullException("reader");
			// This level stores only its version number; all real content is read by the base
			// class.
			int version = reader.ReadInt32();
			if (version > s_currentVersion) throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
		}

		/// <summary>
		/// Serializes this requirement from the specified writer.
		/// </summary>
		/// <param name="writer"><see cref="BinaryWriter"/> in which to store the serialized value of this requirement</param>
		/// <exception cref="ArgumentNullException">The specified writer was <see langword="null"/></exception>
		protected override void Serialize(BinaryWriter writer) {
			if (writer == null) throw new ArgumentNullException("writer");
			// Written even though no fields follow, so that fields can be added later behind a
			// version check.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
		}

		/// <summary>
		/// Gets/sets the key of the required input
		/// </summary>
		public InputKey Key {
			// Yields null when the stored key is not an InputKey, rather than throwing.
			get { return ResourceKey as InputKey; }
			set { ResourceKey = value; }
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

			AnalogInput input = resource as AnalogInput;
			// Only the resource type is checked here, with no rate or termination checks; the
			// error is attached to Parent, not to this requirement. Any AnalogInput subtype
			// produces an empty list.
			if (input == null) results.Add(new ValidationResult(Parent, string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotAnAnalogInput, resource.Name), ValidationSeverity.Error));

			// An empty list means the resource satisfies the requirement; the list is never null.
			return results;
		}

		/// <summary>
		/// Gets the maximum initialization rate of generic analog inputs, as defined by the current hardware. Any MinimumRate/MaximumRate properties present
		/// on the requirements are verified to be within range [<see cref="SetupElement.AvailableMinimumRate"/>, <see cref="MaximumInitializationRate"/>]
		/// While these requirements may be changeable, they should typically be also within range [<see cref="AnalogInput.MinimumInitializationRate"/>,
		/// <see cref="MaximumInitializationRate"/>] as reported by the hardware.
		/// </summary>
		protected override int MaximumInitializationRate {
			// The ceiling comes from the current device parameters, so it changes with the
			// hardware set on the setup.
			get { return Setup.DeviceParameters.MaximumSystemRate; }
		}
	}
}
