using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The validation of a property value: the validators added (by the constructor or <see cref="OnInitialize"/>) are run
	/// in order and every finding is reported.
	/// </summary>
	/// <typeparam name="TData">The type of the value.</typeparam>
	/// <typeparam name="TSetupElement">The type of the element holding the value.</typeparam>
	public class ValueValidation<TData, TSetupElement>
		where TSetupElement : SetupElement
	{
		private readonly List<ValueValidator<TData, TSetupElement>> m_validators = new List<ValueValidator<TData, TSetupElement>>();
		private bool m_isInitialized;

		/// <summary>Initializes a new instance with the given validators.</summary>
		public ValueValidation(params ValueValidator<TData, TSetupElement>[] validators)
		{
			foreach (var validator in validators ?? new ValueValidator<TData, TSetupElement>[0])
				AddValidator(validator);
		}

		/// <summary>Gets the validators of this validation.</summary>
		public IEnumerable<ValueValidator<TData, TSetupElement>> Validators
		{
			get
			{
				EnsureInitialized();
				return m_validators;
			}
		}

		/// <summary>Adds a validator.</summary>
		protected void AddValidator(ValueValidator<TData, TSetupElement> validator)
		{
			if (validator == null)
				throw new ArgumentNullException(nameof(validator));
			m_validators.Add(validator);
		}

		/// <summary>Called once, before the first validation, to add validators that depend on settings made after construction.</summary>
		protected virtual void OnInitialize()
		{
		}

		/// <summary>Validates a value.</summary>
		/// <returns>The findings; empty when the value is valid.</returns>
		public IEnumerable<ValidationResult> Validate(TSetupElement parent, TData value)
		{
			return Validators.Select(v => v.Validate(parent, value)).Where(r => r != null).ToList();
		}

		private void EnsureInitialized()
		{
			if (!m_isInitialized)
			{
				m_isInitialized = true;
				OnInitialize();
			}
		}
	}

	/// <summary>
	/// One rule of a <see cref="ValueValidation{TData, TSetupElement}"/>.
	/// </summary>
	public abstract class ValueValidator<TData, TSetupElement>
		where TSetupElement : SetupElement
	{
		/// <summary>Checks a value.</summary>
		/// <returns>The finding, or null when the value meets the rule.</returns>
		public abstract ValidationResult Validate(TSetupElement parent, TData value);
	}
}
