using DordaVio.Toolset.ViewModels;
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Offload {
    /// <summary>
    /// View model for a dialog that configures volumes to offload.
    /// </summary>
    public abstract class DialogViewModel : DisposableNotifyPropertyChangedBase {
        /// <summary>
        /// Occurs when a request is made to close the dialog.
        /// </summary>
        public event EventHandler CloseRequest;

        /// <summary>
        /// Raises the <see cref="CloseRequest"/> event.
        /// </summary>
        protected void OnCloseRequest() {
            // The handler list is null when nobody has subscribed, so the event is only raised
            // when someone is listening.
            if ( CloseRequest != null ) {
                CloseRequest( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Command to close the dialog as cancelled.
        /// </summary>
        public ParameterlessCommand CancelCommand { get; private set; }

        /// <summary>
        /// Handles the configming action of the dialog.
        /// </summary>
        protected abstract void OnConfirmCommand();

        /// <summary>
        /// Command to confirm the changes for this dialog and close it.
        /// </summary>
        public ParameterlessCommand ConfirmCommand { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DialogViewModel"/> class.
        /// </summary>
        protected DialogViewModel() {
            // Both commands are created once here, so views bind to them only after this base
            // constructor has run.
            CancelCommand = new ParameterlessCommand( OnCancelCommand );
            ConfirmCommand = new ParameterlessCommand( OnConfirmCommand );
        }

        /// <summary>
        /// Handles the cancel button being pressed.
        /// </summary>
        protected virtual void OnCancelCommand() {
            // Cancelling only asks for the dialog to close and applies nothing; overrides can add
            // cleanup but should still raise the close request.
            OnCloseRequest();
        }
    }
}
