/*
 * Drives saving a device's settings to a library item and loading them back, showing a progress
 * window while the action works. A save starts reading from the device into a memory buffer before
 * the user picks a target, so the read and the pick run side by side, and whichever finishes
 * second copies the buffer into the chosen file. A load opens the picked item and hands its stream
 * to the action. Each state the action reports goes through the State setter, which raises the
 * change events and closes the streams once the state is Succeeded or Failed.
 */
using Qualefen.Infrastructure;
using Qualefen.UI;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Libraries.View;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Shell.Actions;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace DordaVio.Toolset.Shell.Actions
{
    [DefaultView(typeof(CloningActionView))]
    public sealed class CloningActionViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        /// Starts as Queued, the default enum value; moves to Processing, then Succeeded or
        /// Failed through callbacks from the action.
        /// </summary>
        private CloningState m_state;
        private readonly CloningAction m_action;
        /// <summary>
        /// Holds the buffer when the device read is still running as the save dialog closes; on
        /// completion the State setter copies it to m_writer, if one is set, and then disposes it.
        /// </summary>
        private Stream m_stream;
        /// <summary>
        /// The target opened from the save dialog; it is closed either right after a direct copy or
        /// by the State setter.
        /// </summary>
        private BinaryWriter m_writer;
        /// <summary>
        /// The source opened from the load dialog; the State setter closes it once loading ends.
        /// </summary>
        private BinaryReader m_reader;
        /// <summary>
        /// The action reports its states on a thread of its own: a confirmed save hands the file or the buffer over,
        /// and the State setter changes the state and cleans up, each under this lock, so the one sees what the other did.
        /// </summary>
        private readonly object m_lock = new object();
        private static readonly PropertyChangedEventArgs s_statePropertyChangedArgs = new PropertyChangedEventArgs(nameof(State));
        private static readonly PropertyChangedEventArgs s_isCompletedPropertyChangedArgs = new PropertyChangedEventArgs(nameof(IsCompleted));
        private static readonly PropertyChangedEventArgs s_imagePropertyChangedArgs = new PropertyChangedEventArgs(nameof(Image));
        private static readonly ImageSource s_imageSucceeded = MetadataSpecificApp.LoadImage(typeof(CloningActionViewModel).Assembly, @"Resources/Images/CompleteOK.png");
        private static readonly ImageSource s_imageFailed = MetadataSpecificApp.LoadImage(typeof(CloningActionViewModel).Assembly, @"Resources/Images/CriticalError.png");

        static CloningActionViewModel()
        {
            // Runs once, before the first instance is made or a static member is used, and
            // registers the library category that both library windows here are opened with.
            LibraryCategories.RegisterCategory(CloningAction.LibraryCategory, Resources.CloningActionLibraryCategory, MetadataSpecificApp.LoadImage(typeof(CloningActionViewModel).Assembly, @"Actions/Images/DeviceSettings.png"));
        }
        public CloningActionViewModel(MetadataAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            // The cast throws InvalidCastException for any other action type.
            m_action = (CloningAction)action;
            // Both commands start enabled only if the action can send, and m_action_CanSendChanged
            // keeps them in step afterwards.
            SaveSettingsCommand = new ParameterlessCommand(OnSaveSettings)
            {
                IsExecuteDisabled = !m_action.CanSend
            };
            LoadSettingsCommand = new ParameterlessCommand(OnLoadSettings)
            {
                IsExecuteDisabled = !m_action.CanSend
            };
            if (m_action != null)
            {
                m_action.CanSendChanged += m_action_CanSendChanged;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_reader != null)
                {
                    m_reader.Close();
                    m_reader = null;
                }
                if (m_writer != null)
                {
                    m_writer.Close();
                    m_writer = null;
                }
                if (m_stream != null)
                {
                    m_stream.Dispose();
                    m_stream = null;
                }
            }
        }

        public ParameterlessCommand SaveSettingsCommand { get; private set; }
        private void OnSaveSettings()
        {
            // IsExecuteDisabled also guards against re-entry: it is set before the modal dialogs
            // open and cleared at the end, so a second invocation during a save does nothing.
            if (!SaveSettingsCommand.IsExecuteDisabled)
            {
                SaveSettingsCommand.IsExecuteDisabled = true;
                // Resets a finished state left by an earlier run; without this, IsCompleted could
                // already read true below and the new buffer would be treated as done.
                State = CloningState.Queued;
                // Create a memory stream to read from the device, so that if the file
                // save is successful it will be quicker to copy the stream the the file.
                Stream memoryStream = new MemoryStream();
                // The read starts now and reports through OnNewState, which may happen before the
                // dialog below closes.
                m_action.SaveSettings(memoryStream, OnNewState, true);

                LibraryExportWindow saveWindow = new LibraryExportWindow(CloningAction.LibraryCategory);
                saveWindow.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                saveWindow.Title = Resources.SaveSettingsWindowTitle;
                if (saveWindow.ShowDialog() == true)
                {
                    lock (m_lock)
                    {
                        // Open the selected library item
                        m_writer = saveWindow.OpenFile();
                        // If the read finished while the dialog was open, State is already
                        // Succeeded or Failed and the setter found no m_stream to copy, so the
                        // copy has to happen here.
                        if (IsCompleted)
                        {
                            // The read operation has completed already, we can just write the stream,
                            // as the State setter does, only if the read succeeded.
                            if (State == CloningState.Succeeded)
                            {
                                // Rewinds, so the copy starts at the first byte whatever position
                                // the read left.
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                memoryStream.CopyTo(m_writer.BaseStream);
                            }
                            m_writer.Close();
                            m_writer = null;
                            // Close the memory stream
                            memoryStream.Dispose();
                        }
                        else
                        {
                            // The read operation has not yet completed, we will write the file
                            // whene it is done.
                            m_stream = memoryStream;
                        }
                    }
                    // Display the progress window
                    CloningProgressWindow progress = new CloningProgressWindow(this);
                    progress.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                    progress.Title = Resources.ReadingSettingsFromDevice;
                    // The window is modal, so the method waits here and re-enables the command
                    // only after the window closes.
                    progress.ShowDialog();
                }
                else
                {
                    // The user has cancelled the operation, if the operation has completed
                    // and we haven't used the stream, dispose it.
                    if (IsCompleted)
                    {
                        // The read has completed and no target was chosen, so the buffer is just
                        // released.
                        memoryStream.Dispose();
                    }
                    else
                    {
                        // We want to complete the operation and use the memory stream.
                        m_stream = memoryStream;
                    }
                }
                SaveSettingsCommand.IsExecuteDisabled = false;
            }
        }

        public ParameterlessCommand LoadSettingsCommand { get; private set; }
        private void OnLoadSettings()
        {
            if (!LoadSettingsCommand.IsExecuteDisabled)
            {
                LoadSettingsCommand.IsExecuteDisabled = true;
                // Same reset as in saving, so progress starts from Queued rather than from a
                // previous result.
                State = CloningState.Queued;
                LibraryImportWindow loadWindow = new LibraryImportWindow(CloningAction.LibraryCategory);
                loadWindow.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                loadWindow.Title = Resources.LoadSettingsWindowTitle;
                if (loadWindow.ShowDialog() == true)
                {
                    // Open the selected library item
                    m_reader = loadWindow.OpenSelectedFile();
                    // The reader stays open after this call; the State setter closes it when the
                    // action reports Succeeded or Failed.
                    m_action.LoadSettings(m_reader.BaseStream, OnNewState);
                    // Display the progress window
                    CloningProgressWindow progress = new CloningProgressWindow(this);
                    progress.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                    progress.Title = Resources.WritingSettingsToDevice;
                    progress.ShowDialog();
                }
                // On cancel nothing was started, so State stays Queued.
                LoadSettingsCommand.IsExecuteDisabled = false;
            }
        }

        public CloningState State
        {
            get
            {
                return m_state;
            }
            private set
            {
                // The events are raised while the lock is held, so StateChanged handlers run
                // inside it.
                lock (m_lock)
                {
                    // Setting the current value again does nothing: no events are raised and
                    // nothing is cleaned up.
                    if (value != m_state)
                    {
                        m_state = value;
                        OnStateChanged(EventArgs.Empty);
                        // When the operation completes, dispose any open streams and files
                        switch (value)
                        {
                            case CloningState.Queued:
                            case CloningState.Processing:
                                // Nothing to dispose
                                break;
                            case CloningState.Succeeded:
                            case CloningState.Failed:
                                if (m_stream != null)
                                {
                                    // A failed read, or a cancelled save with no writer, only
                                    // discards the buffer.
                                    if (value == CloningState.Succeeded && m_writer != null)
                                    {
                                        m_stream.Seek(0, SeekOrigin.Begin);
                                        m_stream.CopyTo(m_writer.BaseStream);
                                    }
                                    m_stream.Dispose();
                                    m_stream = null;
                                }
                                // Reached on either end state, so a writer or reader still open
                                // always ends with the operation.
                                if (m_writer != null)
                                {
                                    m_writer.Close();
                                    m_writer = null;
                                }
                                if (m_reader != null)
                                {
                                    m_reader.Close();
                                    m_reader = null;
                                }
                                break;
                            default:
                                // Any value other than the four named states throws here.
                                throw new UnexpectedEnumValueException(nameof(State), (int)value, typeof(CloningState));
                        }
                    }
                }
            }
        }
        public event EventHandler StateChanged;
        /// <summary>
        /// One state change fans out into StateChanged and then into the State, Image and
        /// IsCompleted notifications, since those two values are derived from State.
        /// </summary>
        private void OnStateChanged(EventArgs e)
        {
            var handler = StateChanged;
            if (handler != null)
            {
                handler.Invoke(this, e);
            }
            OnPropertyChanged(s_statePropertyChangedArgs);
            OnImageChanged(EventArgs.Empty);
            OnIsCompletedChanged(EventArgs.Empty);
        }

        /// <summary>
        /// The callback handed to the action; it routes every reported state through the setter so
        /// the cleanup there runs.
        /// </summary>
        private void OnNewState(CloningState state)
        {
            State = state;
        }

        /// <summary>
        /// Both commands follow CanSend together.
        /// </summary>
        private void m_action_CanSendChanged(object sender, EventArgs e)
        {
            SaveSettingsCommand.IsExecuteDisabled = !m_action.CanSend;
            LoadSettingsCommand.IsExecuteDisabled = !m_action.CanSend;
        }

        public bool IsCompleted
        {
            get
            {
                bool retVal;
                // Queued and Processing count as still running; Succeeded and Failed count as
                // done.
                switch (State)
                {
                    case CloningState.Queued:
                    case CloningState.Processing:
                        retVal = false;
                        break;
                    case CloningState.Failed:
                    case CloningState.Succeeded:
                        retVal = true;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(State), (int)State, typeof(CloningState));
                }
                return retVal;
            }
        }
        public event EventHandler IsCompletedChanged;
        private void OnIsCompletedChanged(EventArgs e)
        {
            var handler = IsCompletedChanged;
            if (handler != null)
            {
                handler.Invoke(this, e);
            }
            OnPropertyChanged(s_isCompletedPropertyChangedArgs);
        }

        public ImageSource Image
        {
            get
            {
                ImageSource retVal;
                // There is no image while running; the two shared static images mark the end
                // state.
                switch (State)
                {
                    case CloningState.Queued:
                    case CloningState.Processing:
                        retVal = null;
                        break;
                    case CloningState.Failed:
                        retVal = s_imageFailed;
                        break;
                    case CloningState.Succeeded:
                        retVal = s_imageSucceeded;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(State), (int)State, typeof(CloningState));
                }
                return retVal;
            }
        }
        public event EventHandler ImageChanged;
        private void OnImageChanged(EventArgs e)
        {
            var handler = ImageChanged;
            if (handler != null)
            {
                handler.Invoke(this, e);
            }
            OnPropertyChanged(s_imagePropertyChangedArgs);
        }
    }
}
