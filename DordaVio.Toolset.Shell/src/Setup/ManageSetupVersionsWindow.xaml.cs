using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// Window for managing setup versions (the manage setup version control
	/// menu item / button command).
	/// </summary>
	public sealed partial class ManageSetupVersionsWindow : Window
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ManageSetupVersionsWindow"/> class.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		private ManageSetupVersionsWindow(IManageSetupVersionsViewModel viewModel)
		{
			// The data context is set before InitializeComponent so the bindings in the markup
			// find it on first load.
			DataContext = viewModel;
			InitializeComponent();
		}

		private void VersionsList_Loaded(object sender, RoutedEventArgs e)
		{
			// The list's selection and the view model's SelectedVersions are kept the same both ways from the first load on.
			if (DordaVio.Toolset.Controls.ItemsControlWithDetails.GetSynchronizedSelectedItems(VersionsList) == null)
			{
				DordaVio.Toolset.Controls.ItemsControlWithDetails.SetSynchronizedSelectedItems(VersionsList, ((ManageSetupVersionsViewModel)DataContext).SelectedVersions);
			}
		}

		/// <summary>
		/// Shows the specified window for the given setup.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		/// <param name="ownerWindow">The owner window.</param>
		/// <exception cref="ArgumentNullException">viewModel</exception>
		internal static void Show(IManageSetupVersionsViewModel viewModel, Window ownerWindow)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			// ShowDialog blocks until the window closes; a null owner is allowed and only affects
			// placement.
			new ManageSetupVersionsWindow(viewModel)
				{
					Owner = ownerWindow,
				}.ShowDialog();
		}
	}
}
