using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.ViewModels;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// View model for creating a new setup version for a setup in the repository.
	/// </summary>
	internal sealed class CreateSetupInRepositoryVersionViewModel : DisposableNotifyPropertyChangedBase, ICreateSetupVersionViewModel
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CreateSetupInRepositoryVersionViewModel"/> class.
		/// </summary>
		/// <param name="setupVersionControl">The setup version control.</param>
		/// <param name="dialogDisplayer">The dialog displayer.</param>
		/// <param name="messageBoxHelper">The message box helper.</param>
		/// <param name="currentApplicationWrapper">The current application wrapper.</param>
		/// <param name="setup">The current setup.</param>
		/// <exception cref="ArgumentNullException">setupVersionControl
		/// or
		/// messageBoxHelper
		/// or
		/// currentApplicationWrapper
		/// or
		/// setup
		/// or
		/// dialogDisplayer</exception>
		public CreateSetupInRepositoryVersionViewModel(ISetupVersionControl setupVersionControl, IChangelogDialogDisplayer dialogDisplayer, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper, ISetupInRepositoryViewModel setup)
		{
			if (setupVersionControl == null)
			{
				throw new ArgumentNullException("setupVersionControl");
			}
			if (dialogDisplayer == null)
			{
				throw new ArgumentNullException("dialogDisplayer");
			}
			if (messageBoxHelper == null)
			{
				throw new ArgumentNullException("messageBoxHelper");
			}
			if (currentApplicationWrapper == null)
			{
				throw new ArgumentNullException("currentApplicationWrapper");
			}
			if (setup == null)
			{
				throw new ArgumentNullException("setup");
			}
			// A new version can only be created for a closed setup, since the version is read
			// straight from its file.
			if (setup.IsOpen)
			{
				throw new InvalidOperationException(
					$"Cannot create new version for setup '{setup.Name}' as it is open.");
			}

			// First we need to get the next version number
			bool hasProtectionCodes = setup.SupportsLocking && setup.ProtectionCodesMatch;
			// The file is read as having no unsaved changes because the setup is closed.
			m_setupVersion = setupVersionControl.GetVersion(setup.FilePath, HasNoUnsavedChangesChanges.Instance, setup.IsLocked, hasProtectionCodes );
			m_versionControlViewModel = new VersionControlViewModel(setup.Name, hasProtectionCodes, setup.IsLocked, HasNoUnsavedChangesChanges.Instance, m_setupVersion, setupVersionControl, messageBoxHelper, currentApplicationWrapper, dialogDisplayer, setup.IsReadOnly);

			// And the create command
			Create = new SimpleCommand(OnCreate, () => !setup.IsReadOnly);
		}

		/// <summary>
		/// Disposes the specified disposing.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> [disposing].</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The version control view model is disposed before the setup version it was built
				// on, and both are nulled so a second Dispose does nothing.
				if (m_versionControlViewModel != null)
				{
					m_versionControlViewModel.Dispose();
					m_versionControlViewModel = null;
				}

				if (m_setupVersion != null)
				{
					(m_setupVersion as IDisposable)?.Dispose();

					m_setupVersion = null;
				}
			}
		}

		/// <summary>
		/// Gets or sets the changelog description.
		/// </summary>
		/// <value>The description.</value>
		public string Description
		{
			get
			{
				return m_description;
			}
			set
			{
				if (m_description != value)
				{
					m_description = value;
					OnPropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// Gets the version.
		/// </summary>
		/// <value>The version.</value>
		public IVersionControlViewModel VersionControl
		{
			get
			{
				return m_versionControlViewModel;
			}
		}

		/// <summary>
		/// Gets the changelog.
		/// </summary>
		/// <value>The changelog.</value>
		public IChangelogViewModel Changelog
		{
			get
			{
				// This throws a NullReferenceException once the instance has been disposed.
				return m_versionControlViewModel.Changelog;
			}
		}

		/// <summary>
		/// Gets the create command.
		/// </summary>
		/// <value>The create command.</value>
		public SimpleCommand Create { get; }

		/// <summary>
		/// Occurs when [created].
		/// </summary>
		public event EventHandler Created;

		/// <summary>
		/// Creates a new version of the setup.
		/// </summary>
		private void CreateVersion()
		{
			// When the manufacturer version can be edited, that number is bumped; otherwise the
			// normal version is bumped. Only one of the two is ever incremented.
			if (m_versionControlViewModel.CanEditManufacturerVersion)
			{
				m_versionControlViewModel.IncrementManufacturerVersionCommand.Execute(null);
			}
			else
			{
				m_versionControlViewModel.IncrementVersionCommand.Execute(null);
			}
		}

		/// <summary>
		/// Called when [create].
		/// </summary>
		private void OnCreate()
		{
			CreateVersion();

			// Created is raised after the increment command has run, so handlers see the new
			// version.
			Created?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Unsaved Changes interface for creating new setups (which have no unsaved changes...).
		/// </summary>
		private class HasNoUnsavedChangesChanges : IUnsavedChanges
		{
			/// <summary>
			/// Singleton instance.
			/// </summary>
			public static readonly HasNoUnsavedChangesChanges Instance = new HasNoUnsavedChangesChanges();

			/// <summary>
			/// Private constructor as singleton.
			/// </summary>
			private HasNoUnsavedChangesChanges() { }

			/// <summary>
			/// Has unsaved changes - always false.
			/// </summary>
			public bool HasUnsavedChanges => false;

			/// <summary>
			/// Event never raised.
			/// </summary>
			public event EventHandler HasUnsavedChangesChanged { add { } remove { } }
		}

		/// <summary>
		/// The setup version.
		/// </summary>
		private ISetupVersion m_setupVersion;

		/// <summary>
		/// The version control view model.
		/// </summary>
		private VersionControlViewModel m_versionControlViewModel;

		/// <summary>
		/// The description.
		/// </summary>
		private string m_description;
	}
}
