using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// One entry of a setup's undo or redo list: the elements changed under one undo token (an element appears once per
	/// action it recorded, latest last), with the label and the view state to return to.
	/// </summary>
	public sealed class UndoRedoRecord
	{
		internal UndoRedoRecord(string label, Type rootViewModelType, object state)
		{
			Label = label;
			RootViewModelType = rootViewModelType;
			State = state;
		}

		/// <summary>Gets the label shown for this entry.</summary>
		public string Label { get; }

		/// <summary>Gets the type of the root view model that was shown when the change began.</summary>
		public Type RootViewModelType { get; }

		/// <summary>Gets the view state captured when the change began.</summary>
		public object State { get; }

		/// <summary>Gets the view state captured when the change ended.</summary>
		public object FinalState { get; internal set; }

		internal Stack<SetupElement> Children { get; } = new Stack<SetupElement>();
	}
}
