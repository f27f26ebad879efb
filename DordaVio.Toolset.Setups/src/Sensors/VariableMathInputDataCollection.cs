namespace DordaVio.Toolset.Setups.Sensors
{
	using System;
	using System.Collections.Generic;

	using DordaVio.Toolset.Setups.Channels;

	/// <summary>
	///		A collection of <see cref="VariableMathInputData"/> items.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class VariableMathInputDataCollection : SetupElementCollection<VariableMathInputData, SensorChannel>
	{
		/// <summary>
		/// Every item gets this resolver, whether added in bulk or created by the collection.
		/// </summary>
		private readonly Func<string, ChannelKey> m_resolveVariable;

		internal VariableMathInputDataCollection(Func<string, ChannelKey> resolveVariable) : base(true)
		{
			m_resolveVariable = resolveVariable;
		}

		/// <summary>
		///		Gets a key for a child element.
		/// </summary>
		/// <param name="item">The child.</param>
		/// <returns>The child's key.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override string GetChildName(VariableMathInputData item)
		{
			// Items are keyed by their variable name.
			return item.Name;
		}

		internal void AddItems(List<VariableMathInputData> items)
		{
			// The items join the collection first. Attaching the resolver then resolves each
			// current name at once.
			AddItemRange(items);
			foreach (VariableMathInputData item in items)
			{
				item.SetVariableResolver(m_resolveVariable);
			}
		}

		/// <summary>
		///		Creates a new <see cref="VariableMathInputData"/> item.
		/// </summary>
		/// <returns>The new item.</returns>
		protected override VariableMathInputData CreateItem()
		{
			VariableMathInputData newItem = new VariableMathInputData();
			newItem.SetVariableResolver(m_resolveVariable);

			return newItem;
		}

		internal void UpdateInputVariables()
		{
			// Re-resolves every item's name into its input requirement key.
			foreach (VariableMathInputData input in this)
			{
				input.UpdateInputVariable();
			}
		}
	}
}
