using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// An analog input of the device, with the terminations (pull-up or pull-down resistors) its hardware offers.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class AnalogInput : Input
	{
		protected AnalogInput(string name, string description, int minRate, int maxRate, int pullUpResistance, int pullDownResistance, IList<AnalogIOTermination> terminations)
			: base(name, description, minRate, maxRate)
		{
			if (terminations == null)
				throw new ArgumentNullException(nameof(terminations));
			PullUpResistance = pullUpResistance;
			PullDownResistance = pullDownResistance;
			Terminations = new ReadOnlyCollection<AnalogIOTermination>(terminations.ToList());
		}

		/// <summary>Gets the resistance of the pull-up resistor, in ohms; 0 when there is none.</summary>
		public int PullUpResistance { get; }

		/// <summary>Gets the resistance of the pull-down resistor, in ohms; 0 when there is none.</summary>
		public int PullDownResistance { get; }

		/// <summary>Gets the terminations the input offers.</summary>
		public IList<AnalogIOTermination> Terminations { get; }

		protected override ResourceKey CreateResourceKey() => new InputKey(Name);

		/// <summary>
		/// The terminations asked for by the requirements naming the input must be offered by it, and must agree with
		/// each other.
		/// </summary>
		protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
		{
			var results = base.OnValidateRequirements(resourceRequirements);
			List<ValidationResult> list = null;
			AnalogIOTermination? agreed = null;
			foreach (var requirement in resourceRequirements.OfType<AnalogIORequirement>())
			{
				var termination = requirement.Termination;
				if (!Terminations.Contains(termination))
				{
					EnsureValidationResultsInitialized(ref list, results);
					list.Add(new ValidationResult(requirement.Parent ?? requirement,
						string.Format(CultureInfo.CurrentCulture, IOResources.TerminationArrangementNotAvailable, Name), ValidationSeverity.Error));
				}
				else if (agreed.HasValue && agreed.Value != termination)
				{
					EnsureValidationResultsInitialized(ref list, results);
					list.Add(new ValidationResult(requirement.Parent ?? requirement,
						string.Format(CultureInfo.CurrentCulture, IOResources.TerminationInconsistantWithOthers, Name, termination), ValidationSeverity.Error));
				}
				else
				{
					agreed = termination;
				}
			}
			return list ?? results;
		}
	}
}
