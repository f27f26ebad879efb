// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	/// <summary>A command by name; what it does is given by the command bindings of who handles it.</summary>
	public class RoutedCommand : ICommand
	{
		public RoutedCommand()
		{
		}

		public RoutedCommand(string name, Type ownerType)
		{
			Name = name;
			OwnerType = ownerType;
		}

		public string Name { get; }

		public Type OwnerType { get; }

		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		bool ICommand.CanExecute(object parameter) => false;

		void ICommand.Execute(object parameter)
		{
		}
	}
}
