/*
 * Holds the display state of one device component during a firmware update. That state covers its
 * current version, the offered new version, whether it should be updated, and its update status
 * and progress. ShouldUpdate is true when the parent view model forces updates or when the
 * versions differ, and it is re-announced whenever either input changes. SetOperation attaches the
 * view model to an UpdateFirmwareOperation. On each PayloadChanged it checks whether the payload
 * lists a component with this component's Name. Only when it does are step changes mapped to
 * UpdateState and Progress, and step percentages tracked. UpdateState in turn decides whether the
 * progress bar or the state text is visible.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    [DebuggerDisplay("{Name}: {VersionDescription}")]
    public class DeviceComponentViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// The parent view model. Its ForceUpdate flag feeds ShouldUpdate, and its
        /// ForceUpdateChanged event is subscribed in the constructor.
        /// </summary>
        private UpdateDeviceFirmwareViewModel m_updateFirmwareVM;

        private string m_newVersionDescription;
        private Version m_newVersion;
        /// <summary>
        /// Stays false until SetNewVersionDetails runs; until then NewVersionDescription reads as
        /// an empty string.
        /// </summary>
        private bool m_newVersionDetailsSet;

        private DeviceComponentUpdateState m_updateState;
        private double m_progress;
        private Visibility m_progressVisibility = Visibility.Hidden;
        private Visibility m_updateStateVisibility;
        private UpdateFirmwareOperation m_operation = null;
        /// <summary>
        /// Non-null only while the current operation's payload contains this component. It gates
        /// StepChanged handling and records whether StepPercentageChanged is attached.
        /// </summary>
        private CodeLoadingPayload m_payload = null;

        private bool m_versionsDiffer;

        /// <summary>
        /// Event args are built once per property and reused by every setter, instead of being
        /// created on each change.
        /// </summary>
        private readonly PropertyChangedEventArgs m_newVersionDescriptionChangedArgs;
        private readonly PropertyChangedEventArgs m_newVersionChangedArgs;
        private readonly PropertyChangedEventArgs m_updateStateChangedArgs;
        private readonly PropertyChangedEventArgs m_progressChangedArgs;
        private readonly PropertyChangedEventArgs m_progressVisibilityChangedArgs;
        private readonly PropertyChangedEventArgs m_updateStateVisibilityChangedArgs;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public DeviceComponentViewModel(UpdateDeviceFirmwareViewModel updateFirmwareVM, IDeviceComponent component)
            : this(updateFirmwareVM, component.Name, component.VersionDescription, component.Version)
        { }

        /// <summary>
        /// Used for components known only by name and description; their Version is 0.0.
        /// </summary>
        public DeviceComponentViewModel(UpdateDeviceFirmwareViewModel updateFirmwareVM, string name, string versionDescription)
            : this(updateFirmwareVM, name, versionDescription, new System.Version())
        { }

        private DeviceComponentViewModel(UpdateDeviceFirmwareViewModel updateFirmwareVM, string name, string versionDescription, System.Version version)
        {
            m_updateFirmwareVM = updateFirmwareVM;
            m_updateFirmwareVM.ForceUpdateChanged += m_updateFirmwareVM_ForceUpdateChanged;

            Name = name;
            VersionDescription = versionDescription;
            Version = version;

            UpdateState = DeviceComponentUpdateState.Pending;

            m_newVersionDescriptionChangedArgs = CreatePropertyChangedEventArgs<string>(() => NewVersionDescription);
            m_newVersionChangedArgs = CreatePropertyChangedEventArgs<Version>(() => NewVersion);
            m_updateStateChangedArgs = CreatePropertyChangedEventArgs<DeviceComponentUpdateState>(() => UpdateState);
            m_progressChangedArgs = CreatePropertyChangedEventArgs<double>(() => Progress);
            m_progressVisibilityChangedArgs = CreatePropertyChangedEventArgs<Visibility>(() => ProgressVisibility);
            m_updateStateVisibilityChangedArgs = CreatePropertyChangedEventArgs<Visibility>(() => UpdateStateVisibility);
        }

        public string Name { get; private set; }

        public string VersionDescription { get; private set; }

        public Version Version { get; private set; }

        public string NewVersionDescription
        {
            // Before details are set this gives an empty string. After that, a differing version
            // shows the new description, and an equal version shows the Skipped resource text.
            get { return m_newVersionDetailsSet ? (VersionsDiffer ? m_newVersionDescription : DevicesResources.DeviceComponentUpdateState_Skipped) : string.Empty; }
            private set { Set(m_newVersionDescriptionChangedArgs, ref m_newVersionDescription, value); }
        }

        public Version NewVersion
        {
            get { return m_newVersion; }
            private set { Set(m_newVersionChangedArgs, ref m_newVersion, value); }
        }

        /// <summary>
        /// The setter raises ShouldUpdate and NewVersionDescription as well, because both getters
        /// read this flag.
        /// </summary>
        public bool VersionsDiffer
        {
            get { return m_versionsDiffer; }
            internal set
            {
                if (m_versionsDiffer != value)
                {
                    m_versionsDiffer = value;

                    OnPropertyChanged(() => ShouldUpdate);
                    OnPropertyChanged(() => VersionsDiffer);
                    OnPropertyChanged(() => NewVersionDescription);
                }
            }
        }

        /// <summary>
        /// Has no backing field. Change notifications come from the VersionsDiffer setter and from
        /// the ForceUpdateChanged handler.
        /// </summary>
        public bool ShouldUpdate { get { return (m_updateFirmwareVM.ForceUpdate || VersionsDiffer); } }

        public DeviceComponentUpdateState UpdateState
        {
            get { return m_updateState; }
            private set
            {
                // Visibilities are only recomputed when Set reports a change. Pending and Skipped
                // show the state text and hide progress; every other state shows progress and
                // hides the state text.
                if (Set(m_updateStateChangedArgs, ref m_updateState, value))
                {
                    switch (value)
                    {
                        case DeviceComponentUpdateState.Pending:
                        case DeviceComponentUpdateState.Skipped:
                            ProgressVisibility = Visibility.Hidden;
                            UpdateStateVisibility = Visibility.Visible;
                            break;
                        case DeviceComponentUpdateState.Updating:
                        case DeviceComponentUpdateState.Completed:
                        case DeviceComponentUpdateState.Error:
                        case DeviceComponentUpdateState.TimedOut:
                            ProgressVisibility = Visibility.Visible;
                            UpdateStateVisibility = Visibility.Hidden;
                            break;
                        default:
                            throw new UnexpectedEnumValueException("value", (int)value, typeof(DeviceComponentUpdateState));
                    }
                }
            }
        }

        public double Progress
        {
            get { return m_progress; }
            private set { Set(m_progressChangedArgs, ref m_progress, value); }
        }

        public Visibility ProgressVisibility
        {
            get { return m_progressVisibility; }
            private set { Set(m_progressVisibilityChangedArgs, ref m_progressVisibility, value); }
        }

        public Visibility UpdateStateVisibility
        {
            get { return m_updateStateVisibility; }
            private set { Set(m_updateStateVisibilityChangedArgs, ref m_updateStateVisibility, value); }
        }

        public void SetNewVersionDetails(Version version, string description)
        {
            // The flag is set before NewVersionDescription, so the change notification raised by
            // that setter already sees the new getter result.
            m_newVersionDetailsSet = true;
            NewVersion = version;
            NewVersionDescription = description;
        }

        private void m_updateFirmwareVM_ForceUpdateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(() => ShouldUpdate);
        }
        
        internal void SetOperation(UpdateFirmwareOperation operation)
        {
            // StepPercentageChanged was only attached while a payload was held, so it is only
            // detached in that case. Passing null just detaches from the old operation.
            if (m_operation != null)
            {
                m_operation.PayloadChanged -= m_operation_PayloadChanged;
                m_operation.StepChanged -= m_operation_StepChanged;

                if (m_payload != null)
                {
                    m_operation.StepPercentageChanged -= m_operation_StepPercentageChanged;
                }
            }

            m_operation = operation;

            if (m_operation != null)
            {
                // Operation ready to go, clear all previous process.
                m_payload = null;
                m_operation.PayloadChanged += m_operation_PayloadChanged;
                m_operation.StepChanged += m_operation_StepChanged;

                Progress = 0;
                UpdateState = DeviceComponentUpdateState.Pending;
            }
        }

        internal void Skip()
        {
            UpdateState = DeviceComponentUpdateState.Skipped;
        }

        private void m_operation_StepChanged(object sender, EventArgs e)
        {
            // No state changes when processing other components, only when this component is in the payload.
            if (m_payload != null)
            {
                UpdateFirmwareOperation operation = sender as UpdateFirmwareOperation;
                if(operation != null)
                {
                    switch (operation.Step)
                    {
                        case UpdateFirmwareStep.None:
                            // Nothing to do.
                            break;
                        // The fixed progress points for this and the next steps are 0.1 at
                        // StartSession, 0.15 at PerformUpdate and 0.95 at ReconnectDevice.
                        // WaitForReboot fills the range between 0.15 and 0.95 from the step
                        // percentage.
                        case UpdateFirmwareStep.StartSession:
                            UpdateState = DeviceComponentUpdateState.Updating;
                            Progress = (double)(0.1);
                            break;
                        case UpdateFirmwareStep.PerformUpdate:
                            UpdateState = DeviceComponentUpdateState.Updating;
                            Progress = (double)(0.15);
                            break;
                        // Progress is not set here; StepPercentageChanged drives it during this
                        // step.
                        case UpdateFirmwareStep.WaitForReboot:
                            UpdateState = DeviceComponentUpdateState.Updating;
                            break;
                        case UpdateFirmwareStep.ReconnectDevice:
                            UpdateState = DeviceComponentUpdateState.Updating;
                            Progress = (double)(0.95);
                            break;
                        case UpdateFirmwareStep.CheckVersion:
                            UpdateState = DeviceComponentUpdateState.Updating;
                            break;
                        case UpdateFirmwareStep.Complete:
                            UpdateState = DeviceComponentUpdateState.Completed;
                            Progress = (double)(1);
                            break;
                        // A cancelled operation is shown as TimedOut.
                        case UpdateFirmwareStep.Cancelled:
                            UpdateState = DeviceComponentUpdateState.TimedOut;
                            Progress = (double)(1.1);
                            break;
                        case UpdateFirmwareStep.Error:
                            UpdateState = DeviceComponentUpdateState.Error;
                            Progress = (double)(1.1);
                            break;
                        default:
                            throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                    }
                }
            }
        }

        private void m_operation_PayloadChanged(object sender, EventArgs e)
        {
            // The handler is removed first, so at most one subscription exists when the new
            // payload also contains this component.
            if (m_payload != null)
            {
                m_operation.StepPercentageChanged -= m_operation_StepPercentageChanged;
            }

            m_payload = null;
            // Names are compared with ordinal string equality, and the first match ends the scan.
            // When nothing matches, m_payload stays null and later step changes are ignored.
            foreach (ComponentVersion version in m_operation.Payload.ComponentVersions)
            {
                if(version.Name == Name)
                {
                    m_payload = m_operation.Payload;
                    // Moving straight to Updating here makes the progress bar visible before the
                    // first step event arrives.
                    UpdateState = DeviceComponentUpdateState.Updating;
                    break;
                }
            }

            if (m_payload != null)
            {
                m_operation.StepPercentageChanged += m_operation_StepPercentageChanged;
            }
        }

        void m_operation_StepPercentageChanged(object sender, EventArgs e)
        {

            UpdateFirmwareOperation operation = sender as UpdateFirmwareOperation;
            if (operation != null)
            {
                switch (operation.Step)
                {
                    case UpdateFirmwareStep.None:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.StartSession:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.PerformUpdate:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.ReconnectDevice:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.CheckVersion:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.Complete:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.Cancelled:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.Error:
                        // Nothing to do.
                        break;
                    case UpdateFirmwareStep.WaitForReboot:
                        // Maps the step percentage onto the range between the PerformUpdate point
                        // and the ReconnectDevice point. For example, 0.5 gives 0.15 + 0.4 = 0.55,
                        // and 1 gives 0.95.
                        Progress = 0.15 + m_operation.StepPercentage * 0.8;
                        break;
                    default:
                        throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                }
            }
        }
    }
}
