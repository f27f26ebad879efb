using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Scope of one undoable change of a setup (see <see cref="Setup.GetUndoToken"/>). Every action recorded while the
	/// outermost token is open goes into one undo record; disposing that token closes the record. Tokens asked for while
	/// one is open are a shared stand-in whose disposal does nothing.
	/// </summary>
	public sealed class UndoRedoToken : IDisposable
	{
		private readonly Setup m_setup;
		private readonly bool m_endsTransaction;
		private bool m_isDisposed;

		internal UndoRedoToken(Setup setup, bool endsTransaction)
		{
			m_setup = setup ?? throw new ArgumentNullException(nameof(setup));
			m_endsTransaction = endsTransaction;
		}

		/// <summary>Records that the element has added an action to its undo stack under this token.</summary>
		internal void Add(SetupElement setupElement)
		{
			if (m_isDisposed)
				throw new ObjectDisposedException(nameof(UndoRedoToken));
			m_setup.AddSetupElementForUndo(setupElement);
		}

		/// <summary>Makes the shared stand-in token usable for the next record.</summary>
		internal void Recycle()
		{
			m_isDisposed = false;
		}

		/// <summary>Retires the shared stand-in token when its record closes.</summary>
		internal void Clear()
		{
			m_isDisposed = true;
		}

		public void Dispose()
		{
			if (m_endsTransaction && !m_isDisposed)
			{
				m_isDisposed = true;
				m_setup.EndTransaction();
			}
		}
	}
}
