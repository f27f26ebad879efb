using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The validation of a collection property: the validators added are run over the whole list. Change handlers, when
	/// set, are attached to each item added to the collection (and detached on removal), so that a change of an item can
	/// have the list revalidated.
	/// </summary>
	/// <typeparam name="TData">The type of the items.</typeparam>
	/// <typeparam name="TSetupElement">The type of the element holding the collection.</typeparam>
	public class ListValidation<TData, TSetupElement>
		where TSetupElement : SetupElement
	{
		private readonly List<ListValidator<TData, TSetupElement>> m_validators = new List<ListValidator<TData, TSetupElement>>();
		private bool m_isInitialized;
		private SmartProperty m_smartProperty;

		/// <summary>Initializes a new instance with the given validators.</summary>
		public ListValidation(params ListValidator<TData, TSetupElement>[] validators)
		{
			foreach (var validator in validators ?? new ListValidator<TData, TSetupElement>[0])
				AddValidator(validator);
		}

		/// <summary>Gets the validators of this validation.</summary>
		public IEnumerable<ListValidator<TData, TSetupElement>> Validators
		{
			get
			{
				EnsureInitialized();
				return m_validators;
			}
		}

		/// <summary>Gets the handler attached to each item added to the collection; null for none.</summary>
		public Action<TData, TSetupElement> AddChangeHandler { get; protected set; }

		/// <summary>Gets the handler that detaches <see cref="AddChangeHandler"/> from a removed item.</summary>
		public Action<TData, TSetupElement> RemoveChangeHandler { get; protected set; }

		/// <summary>Gets the event handlers the change handlers have attached, by item.</summary>
		protected Dictionary<TData, EventHandler> ChangeHandlers { get; } = new Dictionary<TData, EventHandler>();

		/// <summary>Adds a validator.</summary>
		protected void AddValidator(ListValidator<TData, TSetupElement> validator)
		{
			if (validator == null)
				throw new ArgumentNullException(nameof(validator));
			m_validators.Add(validator);
		}

		/// <summary>Called once, before the first validation, to add validators that depend on settings made after construction.</summary>
		protected virtual void OnInitialize()
		{
		}

		/// <summary>Has the collection property validated again on the given element.</summary>
		protected void Revalidate(TSetupElement setupElement)
		{
			if (setupElement == null)
				throw new ArgumentNullException(nameof(setupElement));
			m_smartProperty?.Revalidate(setupElement);
		}

		internal void SetConnectedProperty(SmartProperty smartProperty)
		{
			m_smartProperty = smartProperty;
		}

		/// <summary>Validates the items of a collection.</summary>
		/// <returns>The findings; empty when the list is valid.</returns>
		public IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TData> items)
		{
			return Validators.SelectMany(v => v.Validate(parent, items) ?? Enumerable.Empty<ValidationResult>()).ToList();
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
	/// One rule of a <see cref="ListValidation{TData, TSetupElement}"/>.
	/// </summary>
	public abstract class ListValidator<TData, TSetupElement>
		where TSetupElement : SetupElement
	{
		/// <summary>Checks the items of a collection.</summary>
		/// <returns>The findings; empty when the items meet the rule.</returns>
		public abstract IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TData> items);
	}
}
