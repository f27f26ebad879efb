using System;
using System.Globalization;
using System.IO;
using System.Threading;

using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Libraries.View;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// Provides methods to back up the device settings.
	/// </summary>
	internal class BackupSettings : IDisposable
	{
		/// <summary>
		/// The callback controlling whether the send can be cancelled.
		/// </summary>
		private IAllowCancelCallback m_callback;

		/// <summary>
		/// The device.
		/// </summary>
		private IDevice m_device;

		/// <summary>
		/// The state of the current cloning operation.
		/// This should be used by calling the <see cref="OnCloningStateChanged"/>, so that the wait handle will be signalled when required.
		/// </summary>
		private CloningState m_state;

		/// <summary>
		/// The path to store the backup at.
		/// This is set to <c>null</c> if no valid backup is made and an empty string if the path is not known.
		/// </summary>
		private string m_filePath;

		/// <summary>
		/// Signalled when the cloning operation is completed.
		/// </summary>
		/// <remarks>
		/// This cannot be in the 'using' block of the <see cref="Backup(WaitHandle, out string)"/>, as it is updated on another threads,
		/// so it needs to be disposed in this class's <see cref="Dispose()"/> for safety.
		/// </remarks>
		private ManualResetEvent m_finished = new ManualResetEvent(false);

		/// <summary>
		/// The path for auto backups to be stored at, this will be in the user's application data folder.
		/// </summary>
		private const string s_autoBackupPath = "Auto Backup";

		/// <summary>
		/// Initialises a new instance of the <see cref="BackupSettings"/> class with the specified callback and device.
		/// </summary>
		/// <param name="callback">
		/// The cancellation callback.
		/// </param>
		/// <param name="device">
		/// The device.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="callback"/> or <paramref name="device"/> are <c>null</c>.
		/// </exception>
		public BackupSettings(IAllowCancelCallback callback, IDevice device)
		{
			if (callback == null)
			{
				throw new ArgumentNullException(nameof(callback));
			}
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}

			m_callback = callback;
			m_device = device;
		}

		/// <summary>
		/// Releases all resources used by this <see cref="BackupSettings"/>.
		/// </summary>
		public void Dispose()
		{
			// Public dispose follows the standard pattern; suppressing finalisation is harmless
			// here as the class declares no finaliser.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the resources used by this instance of <see cref="BackupSettings"/>.
		/// </summary>
		/// <param name="disposing">
		/// <c>true</c> to release managed and unmanaged resources.
		/// <c>false</c> to release unmanaged resources only.
		/// </param>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_device = null;

				if (m_finished != null)
				{
					// Make sure we only use the wait handle if it is still alive, along with this you might want to consider locking the whole method down, but it is completely safe for
					// the time being as it should only be disposed at the end after all other tasks are closed: note that simply locking the Dispose method isn't enough as m_finished doesn't
					// get initialised as null in either method, so it can't be used for locking.
					m_finished.Set();
					// Setting the event first releases any thread still blocked in Backup before
					// the handle is disposed, so that thread does not wait forever.
					m_finished.Dispose();
					// Clearing the field makes a second Dispose call skip this block instead of
					// touching a disposed handle.
					m_finished = null;
				}
			}
		}

		#region Properties

		/// <summary>
		/// The state of the current cloning operation.
		/// This should be used by calling the <see cref="OnCloningStateChanged"/>, so that the wait handle will be signalled when required.
		/// </summary>
		private CloningState State
		{
			get
			{
				return m_state;
			}
			set
			{
				// Only process the new value if it is different.
				if (value != m_state)
				{
					// Store the new value.
					m_state = value;

					// Signal the wait handle if the state is successful or failed (this method is thread-safe).
					switch (value)
					{
						// Intermediate states leave the event unsignalled so that Backup keeps
						// waiting.
						case CloningState.Queued:
						case CloningState.Processing:
							break;

						// Both terminal states signal the event, so Backup wakes on failure as
						// well as on success.
						case CloningState.Succeeded:
						case CloningState.Failed:
							m_finished.Set();
							break;

						default:
							// Any new CloningState member must be added here, or setting it will
							// throw on the cloning callback's thread.
							throw new UnexpectedEnumValueException(nameof(State), (int)value, typeof(CloningState));
					}
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the backup is completed.
		/// </summary>
		private bool IsCompleted
		{
			get
			{
				// Mirrors the switch in State: a new enum member must be added to both.
				switch (State)
				{
					case CloningState.Queued:
					case CloningState.Processing:
						return false;

					case CloningState.Succeeded:
					case CloningState.Failed:
						return true;

					default:
						throw new UnexpectedEnumValueException(nameof(State), (int)State, typeof(CloningState));
				}
			}
		}

		#endregion Properties

		/// <summary>
		/// Backs up the device settings to a file.
		/// </summary>
		/// <param name="cancel">
		/// The wait handle to determine whether to cancel the send.
		/// </param>
		/// <param name="warningMessage">
		/// On exit, contains the warning message.
		/// </param>
		/// <returns>
		/// <c>true</c> if the backup is successful; otherwise <c>false</c>.
		/// </returns>
		public bool Backup(WaitHandle cancel, out string warningMessage)
		{
			bool success = false;
			warningMessage = null;

			// Create a cloning action for the device.
			using (CloningAction action = CloningAction.Create(m_device))
			{
				// A device that cannot be cloned or sent to is treated as a successful backup, so
				// the send still goes ahead.
				if (action.CanBeUsedWithDevice && action.CanSend)
				{
					using (MemoryStream preBackup = new MemoryStream())
					{
						// Save the settings using the action.
						action.SaveSettings(preBackup, OnCloningStateChanged, false);

						// Create the file path.
						string directoryPath = Path.Combine(ImportExportWindowBase.LibraryRootDirectory.UserLibrary.Path, s_autoBackupPath);
						// The "s" sortable format contains colons, which are not allowed in
						// Windows file names, so they become dashes; for example
						// "2000-01-02T03:04:05" becomes "2000-01-02T03-04-05".
						m_filePath = Path.Combine(directoryPath, m_device.Key + " " + DateTime.Now.ToString("s", CultureInfo.CurrentCulture).Replace(':', '-') + ".tlf");

						// Open a file where the backup will be stored.
						Stream stream = null;
						try
						{
							// Create the directory if it does not exist
							if (!Directory.Exists(directoryPath))
							{
								Directory.CreateDirectory(directoryPath);
							}

							// Create the file
							stream = File.Open(m_filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
						}
						catch (IOException)
						{
							// We can't do anything else, just don't write the backup file...
						}
						catch (UnauthorizedAccessException)
						{
							// We can't do anything else, just don't write the backup file...
						}

						// A null stream means the directory or file could not be created; the
						// backup is then reported as failed with a warning and success stays
						// false.
						if (stream != null)
						{
							using (BinaryWriter writer = LibraryFile.OpenWriter(stream, CloningAction.LibraryCategory))
							{
								// Wait for the operation to finish if it hasn't.
								if (!IsCompleted)
								{
									// Give the backup a couple of seconds to complete.
									if (WaitHandle.WaitAny(new WaitHandle[] { cancel, m_finished }, 2000) == WaitHandle.WaitTimeout)
									{
										// Tell the device manager to allow cancel.
										m_callback.OnAllowCancel(true);

										// Wait for cancel or the operation to complete.
										WaitHandle.WaitAny(new WaitHandle[] { cancel, m_finished });

										// Tell the device manager to disallow cancel again.
										m_callback.OnAllowCancel(false);
									}
								}

								// On success it is fine to save the backup and return.
								if (State == CloningState.Succeeded)
								{
									// The settings are buffered in memory first and copied to the
									// file only once cloning has succeeded.
									success = true;

									// Save the contents of the backup to the file
									preBackup.Position = 0;
									// The position is reset because SaveSettings leaves it at the
									// end of the buffer; without this nothing would be copied.
									preBackup.CopyTo(writer.BaseStream);
								}

								// The writer is closed before DeleteBackup runs below, so the file
								// is no longer held open when it is deleted.
								writer.Close();
							}

							// Work out whether the backup file is valid or not.
							// 'Finished' is set on failure, so that the wait handle doesn't lock, even though the State is known.
							if (State != CloningState.Succeeded)
							{
								// An incomplete or failed backup file is removed so that it is
								// never mistaken for a valid backup.
								DeleteBackup();

								// If it was not cancelled by the user then it is still OK to send.
								if (!cancel.WaitOne(0))
								{
									// The backup failed but we can still continue.
									success = true;
								}
								else
								{
									// Success stays false only when the user cancelled; any other
									// failure still lets the send go ahead.
									warningMessage = Properties.Resources.SendResult_FailedToBackupSettings;
								}
							}
						}
						else
						{
							// Here the backup file could not be created, so success stays false
							// and the send is not allowed to continue.
							warningMessage = Properties.Resources.SendResult_FailedToCreateBackupFile;
						}
					}
				}
				else
				{
					success = true;
				}
			}

			return success;
		}

		/// <summary>
		/// Deletes the backup that was created.
		/// </summary>
		public void DeleteBackup()
		{
			// m_filePath is cleared after a successful delete, so a repeated call does nothing; a
			// failed delete keeps the path and leaves the file in place.
			if (!string.IsNullOrEmpty(m_filePath) && File.Exists(m_filePath))
			{
				// We don't really need to do anything if we can't delete the file
				try
				{
					File.Delete(m_filePath);
					m_filePath = null;
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		/// <summary>
		/// Sets the <see cref="State"/> of the current cloning operation to the specified state.
		/// </summary>
		/// <param name="state">
		/// The state of the cloning operation.
		/// </param>
		private void OnCloningStateChanged(CloningState state)
		{
			// All state changes go through the State setter so that the wait handle is signalled
			// on completion.
			State = state;
		}
	}
}
