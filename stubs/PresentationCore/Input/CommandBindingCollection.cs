// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.Collections;
using System.Collections.ObjectModel;

namespace System.Windows.Input
{
	public sealed class CommandBindingCollection : Collection<CommandBinding>
	{
		public CommandBindingCollection()
		{
		}

		public CommandBindingCollection(IList commandBindings)
		{
			foreach (CommandBinding binding in commandBindings)
				Add(binding);
		}
	}
}
