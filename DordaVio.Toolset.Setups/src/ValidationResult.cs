using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A finding of the validation of a setup element: the element it concerns, its text and its severity.
	/// </summary>
	public class ValidationResult
	{
		public ValidationResult(SetupElement source, string description, ValidationSeverity severity)
		{
			Source = source ?? throw new ArgumentNullException(nameof(source));
			Description = description;
			Severity = severity;
		}

		/// <summary>Creates a finding with the severity <see cref="ValidationSeverity.Error"/>.</summary>
		public ValidationResult(SetupElement source, string description)
			: this(source, description, ValidationSeverity.Error)
		{
		}

		/// <summary>Gets the element the finding concerns.</summary>
		public SetupElement Source { get; }

		/// <summary>Gets the text of the finding.</summary>
		public string Description { get; }

		/// <summary>Gets the severity of the finding.</summary>
		public ValidationSeverity Severity { get; set; }

		public override string ToString() => Description;
	}
}
