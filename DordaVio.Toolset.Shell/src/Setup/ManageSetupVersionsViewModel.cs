using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Qualefen.UI;
using DordaVio.Toolset.FileHandling;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// View model for the manage setup version control window.
	/// </summary>
	internal sealed class ManageSetupVersionsViewModel
		: DisposableNotifyPropertyChangedBase, IManageSetupVersionsViewModel
	{
		/// <summary>
		/// The setup package file filter.
		/// </summary>
		private static readonly string s_DialogSetupPackageFilter =
			"Lorlaria Toolset Setups|*" + MetadataPackage.FileExtensionWithPeriod;

		/// <summary>
		/// The setup version manager.
		/// </summary>
		private readonly ISetupVersionControl m_setupVersionsManager;

		/// <summary>
		/// The message box helper.
		/// </summary>
		private readonly IStyledMessageBoxHelper m_messageBoxHelper;

		/// <summary>
		/// The current application wrapper.
		/// </summary>
		private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;

		/// <summary>
		/// The file dialog displayer.
		/// </summary>
		private readonly IFileDialogDisplayer m_fileDialogDisplayer;

		/// <summary>
		/// The setup name.
		/// </summary>
		private readonly string m_setupName;

		/// <summary>
		/// The view model factory method.
		/// </summary>
		private readonly Func<string, ISetupInRepositoryViewModel> m_createViewModel;

		/// <summary>
		/// The path to the setup file.
		/// </summary>
		private readonly string m_setupFilePath;

		/// <summary>
		/// The current version.
		/// </summary>
		private int m_currentVersion;

		/// <summary>
		/// The current manufacturer version.
		/// </summary>
		private int m_currentManufacturerVersion;

		/// <summary>
		/// Initializes a new instance of the <see cref="ManageSetupVersionsViewModel"/> class.
		/// </summary>
		/// <param name="setupVersionControl">The setup version control.</param>
		/// <param name="messageBoxHelper">The message box helper.</param>
		/// <param name="currentApplicationWrapper">The current application wrapper.</param>
		/// <param name="fileDialogDisplayer">The file dialog displayer.</param>
		/// <param name="setup">The current setup view model.</param>
		/// <param name="createViewModel">The create view model.</param>
		/// <exception cref="System.ArgumentNullException">
		/// setupVersionControl
		/// or
		/// messageBoxHelper
		/// or
		/// currentApplicationWrapper
		/// or
		/// fileDialogDisplayer
		/// or
		/// setup
		/// or
		/// createViewModel
		/// </exception>
		public ManageSetupVersionsViewModel(ISetupVersionControl setupVersionControl,
			IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper,
			IFileDialogDisplayer fileDialogDisplayer, ISetupInRepositoryViewModel setup, Func<string, ISetupInRepositoryViewModel> createViewModel)
		{
			if (setupVersionControl == null)
			{
				throw new ArgumentNullException("setupVersionControl");
			}
			if (messageBoxHelper == null)
			{
				throw new ArgumentNullException("messageBoxHelper");
			}
			if (currentApplicationWrapper == null)
			{
				throw new ArgumentNullException("currentApplicationWrapper");
			}
			if (fileDialogDisplayer == null)
			{
				throw new ArgumentNullException("fileDialogDisplayer");
			}
			if (setup == null)
			{
				throw new ArgumentNullException("setup");
			}
			if (createViewModel == null)
			{
				throw new ArgumentNullException("createViewModel");
			}
			m_setupVersionsManager = setupVersionControl;
			m_messageBoxHelper = messageBoxHelper;
			m_currentApplicationWrapper = currentApplicationWrapper;
			m_fileDialogDisplayer = fileDialogDisplayer;
			m_createViewModel = createViewModel;

			// The name, path and both version numbers are copied once here; later changes to the
			// setup view model are not seen, and CurrentVersion only moves when Apply succeeds.
			m_setupName = setup.Name;
			m_setupFilePath = setup.FilePath;
			m_currentVersion = setup.Version;
			m_currentManufacturerVersion = setup.ManufacturerVersion;

			ImportCommand = new SimpleCommand(Import);
			ExportCommand = new SimpleCommand(Export, CanExport);
			RestoreCommand = new SimpleCommand(Restore, CanRestore);
			DeleteCommand = new SimpleCommand(Delete, CanDelete);
			ApplyCommand = new SimpleCommand(Apply, CanApply);

			// The sort is set on the default view before the first load, so the list always shows
			// the newest version first, ordered by Version and then by ManufacturerVersion. Both
			// names must match properties on the items or the sort does nothing.
			ICollectionView view = CollectionViewSource.GetDefaultView(Versions);
			view.SortDescriptions.Add(new SortDescription("Version", ListSortDirection.Descending));
			view.SortDescriptions.Add(new SortDescription("ManufacturerVersion", ListSortDirection.Descending));

			// Loading in the constructor means the collection is filled before the window binds to
			// it.
			RefreshVersions();
		}

		#region Properties.

		/// <summary>
		/// Gets the collection of setup versions.
		/// </summary>
		/// <value>
		/// The collection of setup versions.
		/// </value>
		public ObservableCollection<ISetupInRepositoryViewModel> Versions { get; } = new ObservableCollection<ISetupInRepositoryViewModel>();

		/// <summary>
		/// Gets the selected collection of versions.
		/// </summary>
		/// <value>
		/// The collection of selected versions.
		/// </value>
		public ObservableCollection<ISetupInRepositoryViewModel> SelectedVersions { get; } = new ObservableCollection<ISetupInRepositoryViewModel>();

		/// <summary>
		/// Gets the name of the setup.
		/// </summary>
		/// <value>
		/// The name of the setup.
		/// </value>
		public string SetupName
		{
			get
			{
				return m_setupName;
			}
		}

		/// <summary>
		/// Gets the version of the current setup.
		/// </summary>
		/// <value>
		/// The current version.
		/// </value>
		public int CurrentVersion
		{
			get
			{
				return m_currentVersion;
			}
			private set
			{
				if (m_currentVersion != value)
				{
					m_currentVersion = value;
					OnPropertyChanged("CurrentVersion");
				}
			}
		}

		/// <summary>
		/// Gets the manufacturer version of the current setup.
		/// </summary>
		/// <value>
		/// The current manufacturer version.
		/// </value>
		public int CurrentManufacturerVersion
		{
			get
			{
				return m_currentManufacturerVersion;
			}
			private set
			{
				if (m_currentManufacturerVersion != value)
				{
					m_currentManufacturerVersion = value;
					OnPropertyChanged("CurrentManufacturerVersion");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether to show manufacturer version column.
		/// </summary>
		/// <value>
		///   <c>true</c> if versions has manufacturer version; otherwise, <c>false</c>.
		/// </value>
		public bool ShowManufactureVersionColumn
		{
			get
			{
				// This is evaluated on each read and is only raised from Delete, so a binding to
				// it may go stale after Import adds a version with a manufacturer version.
				return Versions.Any(x => x.ManufacturerVersion > 0);
			}
		}

		/// <summary>
		/// Gets a value indicating whether to show version column.
		/// </summary>
		/// <value>
		///   <c>true</c> if versions has version; otherwise, <c>false</c>.
		/// </value>
		public bool ShowVersionColumn
		{
			get
			{
				return Versions.Any(x => x.Version > 0);
			}
		}

		#endregion Properties.

		#region Commands.

		/// <summary>
		/// Gets the import command.
		/// </summary>
		/// <value>The import command.</value>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "As designed.")]
		public ICommand ImportCommand { get; }

		/// <summary>
		/// Imports this instance.
		/// </summary>
		private void Import()
		{
			string filename;

			if (m_fileDialogDisplayer.Open(SetupResources.ManageSetupVersionsViewModel_ImportVersionTitle, s_DialogSetupPackageFilter, out filename) == System.Windows.Forms.DialogResult.OK)
			{
				string packageSetupName = Path.GetFileNameWithoutExtension(filename);
				// A package is only accepted when its file name, without extension, matches the
				// setup name, ignoring case. For example "Rear.pkg" imports into setup "REAR" but
				// not into "Rear2".
				if (string.Equals(m_setupName, packageSetupName, StringComparison.OrdinalIgnoreCase))
				{
					IExtendedProperties properties = m_setupVersionsManager.GetVersion(filename);

					bool overwrite = true;
					// With YesNoCancel both No and Cancel leave overwrite false, so only an
					// explicit Yes replaces a stored version.
					if (m_setupVersionsManager.VersionExists(m_setupName, properties.ManufacturerVersion, properties.Version))
					{
						overwrite = m_messageBoxHelper.Show(
							m_currentApplicationWrapper.MainWindow,
							string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControlViewModel_ConfirmOverwriteVersionMessage, GetVersionString(properties.Version, properties.ManufacturerVersion), m_setupName),
							SetupResources.VersionControlViewModel_ConfirmOverwriteVersionCaption,
							MessageBoxButton.YesNoCancel,
							MessageBoxImage.Warning) == MessageBoxResult.Yes;
					}

					if (overwrite)
					{
						m_setupVersionsManager.SaveVersion(filename, properties.ManufacturerVersion, properties.Version);
						// The list is rebuilt after a save so the imported version appears, and
						// any item it replaced is disposed.
						RefreshVersions();
					}
				}
				else
				{
					// Filename doesn't match setup - display error.
					m_messageBoxHelper.Show(
						m_currentApplicationWrapper.MainWindow,
						string.Format(CultureInfo.CurrentCulture, SetupResources.ManageSetupVersionViewModel_ImportFailedMessage, packageSetupName, m_setupName),
						SetupResources.ManageSetupVersionsViewModel_ImportFailedCaption,
						MessageBoxButton.OK,
						MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Gets the export command.
		/// </summary>
		/// <value>The export command.</value>
		public ICommand ExportCommand { get; }

		/// <summary>
		/// Determines whether this instance can export.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance can export; otherwise, <c>false</c>.
		/// </returns>
		private bool CanExport()
		{
			// Count() is the LINQ extension on the collection; export works on exactly one
			// selected version.
			return SelectedVersions.Count() == 1;
		}

		/// <summary>
		/// Exports this instance to a file.
		/// </summary>
		private void Export()
		{
			// Single() holds because CanExport demands exactly one selection, but the command must
			// not be run while that check is false.
			ISetupInRepositoryViewModel currentVersion = SelectedVersions.Single();

			string filename;
			if (m_fileDialogDisplayer.Save(SetupResources.ManageSetupVersionsViewModel_ExportVersionTitle, s_DialogSetupPackageFilter, String.Empty, m_setupName, out filename) == System.Windows.Forms.DialogResult.OK)
			{
				// Export reuses TryRestore with the chosen file as the target, writing the stored
				// version out to that path instead of over the setup file.
				if (!m_setupVersionsManager.TryRestore(m_setupName, filename, currentVersion.ManufacturerVersion, currentVersion.Version))
				{
					m_messageBoxHelper.Show(
						m_currentApplicationWrapper.MainWindow,
						string.Format(CultureInfo.CurrentCulture, SetupResources.ManageSetupVersionsViewModel_ExportFailedMessage, GetVersionString(currentVersion)),
						SetupResources.ManageSetupVersionsViewModel_ExportFailedCaption,
						MessageBoxButton.OK,
						MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Gets the apply command.
		/// </summary>
		/// <value>The apply command.</value>
		public ICommand ApplyCommand { get; }

		/// <summary>
		/// Determines whether this instance can applied.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance can applied; otherwise, <c>false</c>.
		/// </returns>
		private bool CanApply()
		{
			// Apply is only offered for a version other than the current one; the current version
			// goes through Restore instead.
			return SelectedVersions.Count() == 1 && !IsCurrentVersion(SelectedVersions.Single());
		}

		/// <summary>
		/// Applies the version.
		/// </summary>
		private void Apply()
		{
			ISetupInRepositoryViewModel currentVersion = SelectedVersions.Single();

			if (OverwriteCurrentSetup(
				currentVersion,
				SetupResources.ManageSetupVersionsViewModel_ConfirmApplyCaption,
				SetupResources.ManageSetupVersionsViewModel_ConfirmApplyMessage,
				SetupResources.ManageSetupVersionsViewModel_ApplyFailedCaption,
				SetupResources.ManageSetupVersionsViewModel_ApplyFailedMessage))
			{
				// The current version numbers only change when the user confirmed and the restore
				// succeeded, and this also changes which commands are enabled.
				CurrentVersion = currentVersion.Version;
				CurrentManufacturerVersion = currentVersion.ManufacturerVersion;
			}
		}

		/// <summary>
		/// Overwrites the current setup with the given version.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <param name="caption">The caption for the confirm message box.</param>
		/// <param name="message">The message for the confirm message box.</param>
		/// <param name="errorCaption">The caption for the error message box.</param>
		/// <param name="errorMessage">The message for the error message box.</param>
		private bool OverwriteCurrentSetup(ISetupInRepositoryViewModel version, string caption, string message, string errorCaption, string errorMessage)
		{
			bool result = false;
			// Declining the prompt returns false without touching the setup file or showing an
			// error.
			if (m_messageBoxHelper.Show(
					m_currentApplicationWrapper.MainWindow,
					string.Format(CultureInfo.CurrentCulture, message, m_setupName, GetVersionString(version)),
					caption,
					MessageBoxButton.YesNo,
					MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				result = m_setupVersionsManager.TryRestore(m_setupName, m_setupFilePath, version.ManufacturerVersion, version.Version);
				if (!result)
				{
					m_messageBoxHelper.Show(
						m_currentApplicationWrapper.MainWindow,
						string.Format(CultureInfo.CurrentCulture, errorMessage, m_setupName, GetVersionString(version)),
						errorCaption,
						MessageBoxButton.OK,
						MessageBoxImage.Error);
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the restore command.
		/// </summary>
		/// <value>The restore command.</value>
		public ICommand RestoreCommand { get; }

		/// <summary>
		/// Determines whether this instance can be restore.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance can be restore; otherwise, <c>false</c>.
		/// </returns>
		private bool CanRestore()
		{
			// Restore is only offered for the version that is already current, so it rewrites the
			// setup file from that stored version.
			return SelectedVersions.Count() == 1 && IsCurrentVersion(SelectedVersions.Single());
		}

		/// <summary>
		/// Restores the version.
		/// </summary>
		private void Restore()
		{
			// Note: We should only be able to restore the current version
			// When this version has unsaved changes - but just in case we'll
			// put up a warning...
			ISetupInRepositoryViewModel currentVersion = SelectedVersions.Single();

			OverwriteCurrentSetup(
				currentVersion,
				SetupResources.ManageSetupVersionsViewModel_ConfirmRestoreCaption,
				SetupResources.ManageSetupVersionsViewModel_ConfirmRestoreMessage,
				SetupResources.ManageSetupVersionsViewModel_RestoreFailedCaption,
				SetupResources.ManageSetupVersionsViewModel_RestoreFailedMessage);
		}

		/// <summary>
		/// Gets the delete command.
		/// </summary>
		/// <value>The delete command.</value>
		public ICommand DeleteCommand { get; }

		/// <summary>
		/// Determines whether this instance can be deleted.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance can be deleted; otherwise, <c>false</c>.
		/// </returns>
		private bool CanDelete()
		{
			// Deleting is refused if any selected item is the current version, so the stored copy
			// backing the setup file can't be removed from here.
			return SelectedVersions.Any() && !SelectedVersions.Any(IsCurrentVersion);
		}

		/// <summary>
		/// Deletes the version.
		/// </summary>
		private void Delete()
		{
			// The selection is copied first because removing items from Versions can change
			// SelectedVersions while the loop runs.
			List<ISetupInRepositoryViewModel> selectedVersions = SelectedVersions.ToList();

			string deleteMessage =
				string.Format(CultureInfo.CurrentCulture, SetupResources.ManageSetupVersionsViewModel_ConfirmVersionDeletionMessage, string.Join(Environment.NewLine, selectedVersions.Select(GetVersionString)));

			if (m_messageBoxHelper.Show(
				m_currentApplicationWrapper.MainWindow,
				deleteMessage,
				SetupResources.ManageSetupVersionsViewModel_ConfirmVersionDeletionCaption,
				MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				foreach (ISetupInRepositoryViewModel currentVersion in selectedVersions)
				{
					// Each item is deleted from the repository, then removed from the list, then
					// disposed, so a disposed item is never left in the collection.
					m_setupVersionsManager.DeleteVersion(m_setupName, currentVersion.ManufacturerVersion, currentVersion.Version);
					Versions.Remove(currentVersion);

					(currentVersion as IDisposable)?.Dispose();
				}

				// The column flags depend on what remains, so they are raised after every item is
				// removed.
				OnPropertyChanged("ShowVersionColumn");
				OnPropertyChanged("ShowManufactureVersionColumn");
			}
		}

		#endregion Commands.

		#region Private methods.

		/// <summary>
		/// Determines whether the given version is the current version.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <returns>
		/// <c>true</c> if the given version is the current version; otherwise, <c>false</c>.
		/// </returns>
		private bool IsCurrentVersion(ISetupInRepositoryViewModel version)
		{
			// Both numbers must match; for example version 3 with manufacturer version 1 is not
			// the current one when the current setup is version 3 with manufacturer version 2.
			return m_currentVersion == version.Version &&
				m_currentManufacturerVersion == version.ManufacturerVersion;
		}

		/// <summary>
		/// Gets the display name of the version.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <returns>The formatted name of the version</returns>
		private static string GetVersionString(ISetupInRepositoryViewModel version)
		{
			return GetVersionString(version.Version, version.ManufacturerVersion);
		}

		/// <summary>
		/// Gets the display name of the version.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <returns>The formatted name of the version</returns>
		private static string GetVersionString(int version, int manufacturerVersion)
		{
			return VersionControlViewModel.GetDisplayVersion(version, manufacturerVersion);
		}

		/// <summary>
		/// Refreshes the list of available versions for the setup.
		/// </summary>
		private void RefreshVersions()
		{
			// The old items are snapshotted, new ones are added, and only then are the old ones
			// disposed and removed, so the list is never empty in between.
			List<ISetupInRepositoryViewModel> forRemoval = Versions.ToList();

			IEnumerable<string> versions = m_setupVersionsManager.GetStoredSetupVersions(m_setupName);

			foreach (string version in versions)
			{
				Versions.Add(m_createViewModel(version));
			}
			foreach (ISetupInRepositoryViewModel version in forRemoval)
			{
				(version as IDisposable)?.Dispose();
				Versions.Remove(version);
			}
		}
		
		/// <summary>
		/// Dispose function.
		/// </summary>
		/// <param name="disposing">True if disposing.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Items are disposed but left in Versions, so the instance must not be used after
				// this.
				foreach (ISetupInRepositoryViewModel version in Versions)
				{
					(version as IDisposable)?.Dispose();
				}
			}
		}

		#endregion Private methods.
	}
}
