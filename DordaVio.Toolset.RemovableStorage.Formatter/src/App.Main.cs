using System;

namespace DordaVio.Toolset.RemovableStorage.Formatter
{
	public partial class App
	{
		/// <summary>
		/// The entry point that the build generates for an application definition, which was not shipped:
		/// App.xaml is compiled as a page, which gives App the InitializeComponent its constructor calls.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			new App().Run();
		}
	}
}
