/*
 * Carries a changed input value to handlers. The helper keeps one args instance and overwrites its
 * Value on each SetValue call, so every call returns the same object.
 */
using System;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class InputValueChangedEventArgs : EventArgs
	{
		internal InputValueChangedEventArgs()
		{
		}

		public double Value { get; internal set; }
	}

	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class InputValueChangedEventArgsHelper
	{
		private InputValueChangedEventArgs m_args = new InputValueChangedEventArgs();

		public InputValueChangedEventArgsHelper()
		{
		}

		public InputValueChangedEventArgs SetValue(double value)
		{
			m_args.Value = value;
			return m_args;
		}
	}
}
