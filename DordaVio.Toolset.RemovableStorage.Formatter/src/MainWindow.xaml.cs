/*
 * Window whose Loaded handler queues RootViewModel.FormatDrive at ContextIdle priority, so
 * formatting starts after the dispatcher has processed the window's pending rendering work.
 */
using System.Windows;

namespace DordaVio.Toolset.RemovableStorage.Formatter
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		public MainWindow()
		{
			InitializeComponent();
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			var vm = (RootViewModel)DataContext;
			this.Dispatcher.BeginInvoke(new System.Action(() => { vm.FormatDrive(); }), System.Windows.Threading.DispatcherPriority.ContextIdle);
		}
	}
}
