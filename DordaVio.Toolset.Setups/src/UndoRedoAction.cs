namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// One change recorded on a setup element's undo stack: it can be applied in both directions, and raises its change
	/// events separately, once every element of an undo record has been restored.
	/// </summary>
	public abstract class UndoRedoAction
	{
		/// <summary>Applies the change to the element.</summary>
		/// <param name="setupElement">The element the action was recorded on.</param>
		/// <param name="undoing">true to undo the change; false to redo it.</param>
		protected abstract void Apply(SetupElement setupElement, bool undoing);

		/// <summary>Raises the change events of the last <see cref="Apply"/>.</summary>
		protected abstract void Notify(SetupElement setupElement);

		internal void ApplyChange(SetupElement setupElement, bool undoing)
		{
			Apply(setupElement, undoing);
		}

		internal void RaiseChangeEvents(SetupElement setupElement)
		{
			Notify(setupElement);
		}
	}
}
