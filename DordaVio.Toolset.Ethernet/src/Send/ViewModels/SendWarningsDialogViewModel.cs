/*
 * Backs a dialog that lists send warnings and records whether the user chose to continue. The
 * constructor copies the messages and sets up the buttons: when continuing needs an override,
 * HasAdditionalOptions is set and the continue button starts hidden. Both commands set
 * ContinueSending before raising Close, so a Close handler reads the user's final choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Ethernet.Send.ViewModels
{
    public sealed class SendWarningsDialogViewModel : NotifyPropertyChangedBase
    {
        public SendWarningsDialogViewModel(IEnumerable<String> warningMessages, bool continueRequiresOverride)
        {
            // A null and an empty sequence both raise ArgumentNullException.
            if (warningMessages == null || !warningMessages.Any())
            {
                throw new ArgumentNullException("warningMessages");
            }

            // ToList takes a snapshot, so later changes to the caller's sequence do not reach the
            // dialog.
            WarningMessages = warningMessages.ToList();
            HasAdditionalOptions = continueRequiresOverride;
            ShowContinueButton = !continueRequiresOverride;

            ContinueCommand = new ParameterlessCommand(OnContinue);
            CancelCommand = new ParameterlessCommand(OnCancel);
        }

        public event EventHandler Close;

        public IEnumerable<String> WarningMessages { get; private set; }

        public ParameterlessCommand ContinueCommand { get; private set; }

        public ParameterlessCommand CancelCommand { get; private set; }

        public bool ContinueSending { get; private set; }

        public bool HasAdditionalOptions { get; private set; }

        private bool m_showContinueButton;
        public bool ShowContinueButton
        {
            get { return m_showContinueButton; }
            // PropertyChanged fires only on a real change and reuses one cached event-args
            // instance.
            set
            {
                if (value != m_showContinueButton)
                {
                    m_showContinueButton = value;
                    OnPropertyChanged(s_showContinueButtonPropertyChangedEventArgs);
                }
            }
        }

        private void OnContinue()
        {
            ContinueSending = true;
            Close?.Invoke(this, EventArgs.Empty);
        }

        private void OnCancel()
        {
            ContinueSending = false;
            Close?.Invoke(this, EventArgs.Empty);
        }

        private static readonly PropertyChangedEventArgs s_showContinueButtonPropertyChangedEventArgs =
            new PropertyChangedEventArgs("ShowContinueButton");
    }
}
