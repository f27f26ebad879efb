// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public class CommandBinding
	{
		public CommandBinding(ICommand command)
		{
			Command = command;
		}

		public CommandBinding(ICommand command, ExecutedRoutedEventHandler executed)
			: this(command)
		{
			Executed += executed;
		}

		public CommandBinding(ICommand command, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute)
		{
			Command = command;
			Executed += executed;
			CanExecute += canExecute;
		}

		public ICommand Command { get; set; }

		public event ExecutedRoutedEventHandler Executed;

		public event CanExecuteRoutedEventHandler CanExecute;
	}
}
