/*
 * View model for one send target of an outer setup, with a fixed caption and a CanSend flag that
 * notifies bindings when it changes.
 */
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class SetupAuxiliaryViewModel : NotifyPropertyChangedBase
    {
        public OuterSetupViewModel Setup { get; private set; }

        public string Name { get; private set; }

        public string Caption { get; private set; }

        public bool CanSend
        {
            get
            {
                return m_canSend;
            }
            set
            {
                Set(s_canSendPropertyChanged, ref m_canSend, value);
            }
        }
        private bool m_canSend;
        private static readonly PropertyChangedEventArgs s_canSendPropertyChanged = new PropertyChangedEventArgs("CanSend");

        public SetupAuxiliaryViewModel(OuterSetupViewModel setup, string deviceName, string name)
        {
            Setup = setup;
            Name = name;
            // Caption is the send prefix plus the name, or plus the device name when the name is
            // null or empty. For example, an empty name with device "Unit" gives the prefix
            // followed by "Unit".
            Caption = SetupResources.SendToPrefix + (string.IsNullOrEmpty(name) ? deviceName : name);
        }
    }
}
