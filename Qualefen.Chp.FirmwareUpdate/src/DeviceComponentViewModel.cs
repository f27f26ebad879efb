/*
 * Keeps the on-screen state of one firmware component in step with an UpdateFirmwareOperation by
 * listening to its events. SetOperation subscribes to the operation's payload and step events.
 * When a payload naming this component arrives, the component also listens to device-reported
 * progress and step-proportion events until the next payload or operation replaces it. Step events
 * set UpdateState, and UpdateState in turn decides whether the progress bar or the state text is
 * visible. ShouldUpdate combines the shared force-update flag with VersionsDiffer, and changes to
 * either one re-announce it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using Qualefen.Chp.Communication.Connectivity;
using DordaVio;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// View model for one device component in the update list. It tracks the component's versions,
    /// its update state and a progress value in which 0 to 0.95 covers the transfer, 1.0 means done
    /// and 1.1 marks a failure.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Name}: {VersionDescription}")]
    public sealed class DeviceComponentViewModel : NotifyPropertyChangededBase
    {
        /// <summary>
        /// Shared force-update source: ShouldUpdate reads its flag on every get instead of caching
        /// it.
        /// </summary>
        private IForceFirmwareUpdate m_forceFirmwareUpdate;
        /// <summary>
        /// Stays false until SetNewVersionDetails runs. While it is false, NewVersionDescription
        /// returns an empty string whatever text has been stored.
        /// </summary>
        private bool m_newVersionDetailsSet;
        private DeviceComponentUpdateState m_updateState;
        private double m_progress = 0.0;
        private UpdateFirmwareOperation m_operation;
        /// <summary>
        /// Set while this component is named in the operation's current payload. Besides gating
        /// step handling, it records whether the progress and step-proportion handlers are
        /// attached, so every detach path checks it first.
        /// </summary>
        private CodeLoadingPayload m_payload;

        /// <summary>
        /// The component is dereferenced while the constructor arguments are evaluated, so a null
        /// component throws NullReferenceException before any field is assigned.
        /// </summary>
        public DeviceComponentViewModel(IForceFirmwareUpdate forceFirmwareUpdate, IFirmwareUpdateDeviceComponent component)
            : this(forceFirmwareUpdate, component.Name, component.VersionDescription, component.Version) { }

        /// <summary>
        /// new Version() is 0.0, so components built this way report version 0.0 until nothing else
        /// changes it.
        /// </summary>
        public DeviceComponentViewModel(IForceFirmwareUpdate forceFirmwareUpdate, string name, string versionDescription)
            : this(forceFirmwareUpdate, name, versionDescription, new Version()) { }

        private DeviceComponentViewModel(IForceFirmwareUpdate forceFirmwareUpdate, string name, string versionDescription, Version version)
        {
            // A null forceFirmwareUpdate is stored without a check and fails on the subscription
            // just below.
            m_forceFirmwareUpdate = forceFirmwareUpdate;
            // The handler is attached here and never detached in this class, so the force-update
            // source keeps this instance alive.
            m_forceFirmwareUpdate.ForceUpdateChanged += new EventHandler(m_forceFirmwareUpdate_ForceUpdateChanged);
            
            // Name is matched against payload component names with string ==, which is ordinal and
            // case-sensitive, so it must match those names exactly.
            this.Name = name;
            this.VersionDescription = versionDescription;
            this.Version = version;
            // If Pending is the enum's zero value, Set sees no change and the visibility switch
            // does not run. The field defaults (progress Hidden, and state text Visible, because
            // Visible is the zero value of Visibility) already match the Pending layout.
            this.UpdateState = DeviceComponentUpdateState.Pending;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Plain auto-property: setting it raises no PropertyChanged, unlike most members here.
        /// </summary>
        public string DisplayName { get; set; }

        public string VersionDescription { get; private set; }

        public Version Version { get; private set;  }

        private bool m_showInTheStatusWindow;
        public bool ShowInTheStatusWindow
        {
            get { return m_showInTheStatusWindow; }
            set
            {
                if (m_showInTheStatusWindow != value)
                {
                    m_showInTheStatusWindow = value;
                    this.OnPropertyChanged("ShowInTheStatusWindow");
                }
            }
        }

        private static readonly PropertyChangedEventArgs m_newVersionDescriptionChangedArgs = new PropertyChangedEventArgs("NewVersionDescription");
        private string m_newVersionDescription;
        public string NewVersionDescription 
        { 
            get 
            {
                if (m_newVersionDetailsSet)
                {
                    if (VersionsDiffer)
                    {
                        return m_newVersionDescription;
                    }
                    else
                    {
                        // Shown only after new version details have been set and the versions
                        // match.
                        return "Already on the device.";
                    }
                }
                else { return string.Empty; }
            }
            private set
            {
                // Set compares against the stored field, not against what the getter returns, so a
                // notification is raised only when the stored text itself changes.
                this.Set(m_newVersionDescriptionChangedArgs, ref m_newVersionDescription, value);
            }
        }

        private static readonly PropertyChangedEventArgs m_newVersionChangedArgs = new PropertyChangedEventArgs("NewVersion");
        private Version m_newVersion;
        public Version NewVersion
        {
            get { return m_newVersion; }
            private set { this.Set(m_newVersionChangedArgs, ref m_newVersion, value); }
        }

        private bool m_versionsDiffer = false;
        public bool VersionsDiffer
        {
            get { return m_versionsDiffer; }
            // Callers set this flag; the class never derives it from Version and NewVersion.
            set
            {
                if (this.m_versionsDiffer != value)
                {
                    this.m_versionsDiffer = value;
                    // ShouldUpdate and NewVersionDescription both depend on this flag, so their
                    // change notifications are raised here as well.
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShouldUpdate"));
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("VersionsDiffer"));
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("NewVersionDescription"));
                }
            }
        }

        public bool ShouldUpdate
        {
            // For example, ForceUpdate true with matching versions still gives true, so a forced
            // update covers components that are already current.
            get { return m_forceFirmwareUpdate.ForceUpdate || this.VersionsDiffer; }
        }

        private static readonly PropertyChangedEventArgs m_updateStateChangedArgs = new PropertyChangedEventArgs("UpdateState");
        public DeviceComponentUpdateState UpdateState
        {
            get { return m_updateState; }
            private set
            {
                // Visibility is switched only when the state actually changes. Before an update
                // starts, the state text is shown; from then on, the progress bar is shown.
                if (this.Set(m_updateStateChangedArgs, ref m_updateState, value))
                {
                    // The new value has already been stored and announced by Set before this
                    // switch runs, so an unlisted value throws after the change is visible.
                    switch (value)
                    {
                        case DeviceComponentUpdateState.Pending:
                        case DeviceComponentUpdateState.Skipped:
                            this.ProgressVisibility = Visibility.Hidden;
                            this.UpdateStateVisibility = Visibility.Visible;
                            break;

                        case DeviceComponentUpdateState.Updating:
                        case DeviceComponentUpdateState.Completed:
                        case DeviceComponentUpdateState.Error:
                        case DeviceComponentUpdateState.TimedOut:
                            this.ProgressVisibility = Visibility.Visible;
                            this.UpdateStateVisibility = Visibility.Hidden;
                            break;

                        default:
                            throw new UnexpectedEnumValueException("value", (int)value, typeof(DeviceComponentUpdateState));
                    }
                }
            }
        }

        private static readonly PropertyChangedEventArgs m_progressChangedArgs = new PropertyChangedEventArgs("Progress");
        /// <summary>
        /// The setter stores any value without clamping; the 0.95, 1.0 and 1.1 limits come only
        /// from the handlers that assign it.
        /// </summary>
        public double Progress
        {
            get { return m_progress; }
            private set { this.Set(m_progressChangedArgs, ref m_progress, value); }
        }

        private static readonly PropertyChangedEventArgs m_progressVisibilityChangedArgs = new PropertyChangedEventArgs("ProgressVisibility");
        private Visibility m_progressVisibility = Visibility.Hidden;
        public Visibility ProgressVisibility
        {
            get { return m_progressVisibility; }
            private set { this.Set(m_progressVisibilityChangedArgs, ref m_progressVisibility, value); }
        }

        private static readonly PropertyChangedEventArgs m_updateStateVisibilityChangedArgs = new PropertyChangedEventArgs("UpdateStateVisibility");
        private Visibility m_updateStateVisibility;
        public Visibility UpdateStateVisibility
        {
            get { return m_updateStateVisibility; }
            private set { this.Set(m_updateStateVisibilityChangedArgs, ref m_updateStateVisibility, value); }
        }

        private static readonly PropertyChangedEventArgs m_meetsPrerequisitesChangedArgs = new PropertyChangedEventArgs("MeetsPrerequisites");
        /// <summary>
        /// Starts true, and only SetPrerequisitesNotMet changes it. Nothing in this class sets it
        /// back to true.
        /// </summary>
        private bool m_meetsPrerequisites = true;
        public bool MeetsPrerequisites 
        {
            get { return m_meetsPrerequisites; }
            private set { this.Set(m_meetsPrerequisitesChangedArgs, ref m_meetsPrerequisites, value); }
        }

        public void SetNewVersionDetails(Version version, string description)
        {
            // The flag is set before the two properties change, so listeners that react to those
            // notifications read NewVersionDescription with the flag already true.
            this.m_newVersionDetailsSet = true;
            this.NewVersion = version;
            this.NewVersionDescription = description;
        }

        public void SetPrerequisitesNotMet(Version minimumRequiredVersion, Version maximumRequiredVersion)
        {
            // VersionDescription has a plain private setter, so the appended text raises no
            // PropertyChanged and bound views may keep the old description.
            this.MeetsPrerequisites = false;
            
            // The required range is appended to the displayed description, so calling this twice
            // appends it twice.
            this.VersionDescription += string.Format(CultureInfo.InvariantCulture, 
                " (requires {0} to {1})", 
                    minimumRequiredVersion, maximumRequiredVersion);
        }

        /// <summary>
        /// Detaches from any previous operation before attaching to the new one. The progress
        /// handlers are attached only while a payload for this component is active, which is why
        /// they are removed only when m_payload is set.
        /// </summary>
        public void SetOperation(UpdateFirmwareOperation operation)
        {
            if (m_operation != null) 
            {
                // Removal with a new delegate instance works because delegates compare equal when
                // they share the same target and method.
                m_operation.PayloadChanged -= new EventHandler(m_operation_PayloadChanged);
                m_operation.StepChanged -= new EventHandler(m_operation_StepChanged);

                if (m_payload != null)
                {
                    m_operation.DeviceReportedProgressChanged -= new EventHandler(m_operation_DeviceReportedProgressChanged);
                    m_operation.StepProportionChanged -= new EventHandler(m_operation_StepProportionChanged);
                }
            }
            m_operation = operation;
            if (m_operation != null) 
            {
                // This is cleared only when a new operation is given. Passing null leaves the old
                // payload reference in place.
                m_payload = null;

                m_operation.PayloadChanged += new EventHandler(m_operation_PayloadChanged);
                m_operation.StepChanged += new EventHandler(m_operation_StepChanged);

                // Resetting happens only for a non-null operation, so SetOperation(null) leaves
                // the last progress and state on screen.
                this.Progress = 0.0;
                this.UpdateState = Qualefen.Chp.FirmwareUpdate.DeviceComponentUpdateState.Pending;
            }
        }

        public void Skip()
        {
            this.UpdateState = DeviceComponentUpdateState.Skipped;
        }

        /// <summary>
        /// Reacts to every step change of the attached operation. Only the sender's Step is read;
        /// the operation's other state is not.
        /// </summary>
        private void m_operation_StepChanged(object sender, EventArgs e)
        {
            // Steps are ignored unless the current payload includes this component, so components
            // that are not being updated keep their state.
            if (m_payload != null) 
            {
                var operation = sender as UpdateFirmwareOperation;
                if (operation != null) 
                {
                    switch (operation.Step) 
                    {
                        // Before initialization the component keeps whatever state it already had,
                        // usually Pending.
                        case UpdateFirmwareStep.BeforeInitialize:
                            break;

                        case UpdateFirmwareStep.CheckingDeviceCapabilities:
                        case UpdateFirmwareStep.DeletingSetup:
                        case UpdateFirmwareStep.PreparingFileForSend:
                        case UpdateFirmwareStep.WaitingForFileRequest:
                        case UpdateFirmwareStep.TransferringFile:
                        case UpdateFirmwareStep.Finalizing:
                            this.UpdateState = DeviceComponentUpdateState.Updating;
                            break;

                        case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                        case UpdateFirmwareStep.ValidatingFileVersion:
                            this.UpdateState = DeviceComponentUpdateState.Updating;
                            if (!operation.SupportsProgressUpdates)
                            {
                                // Without device progress reports, these late steps jump to 0.95,
                                // the top of the transfer range.
                                this.Progress = 0.95;
                            }
                            break;

                        case UpdateFirmwareStep.Completed:
                            this.UpdateState = DeviceComponentUpdateState.Completed;
                            this.Progress = 1.0;
                            break;

                        case UpdateFirmwareStep.TimedOut:
                            this.UpdateState = DeviceComponentUpdateState.TimedOut;
                            // 1.1 is above the 1.0 used for completion, which sets failures apart
                            // from success.
                            this.Progress = 1.1;
                            break;

                        case UpdateFirmwareStep.Error:
                            this.UpdateState = DeviceComponentUpdateState.Error;
                            this.Progress = 1.1;
                            break;

                        default:
                            throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                    }                
                }
            }
        }

        private void m_operation_DeviceReportedProgressChanged(object sender, EventArgs e)
        {
            // No m_payload check is needed because this handler is attached only while a payload
            // for this component is set. Example: a reported progress of 0.5 gives 0.475.
            var operation = sender as UpdateFirmwareOperation;
            if (operation != null)
            {
                // Device-reported progress is scaled so that 1.0 becomes 0.95, leaving the last 5%
                // for completion.
                this.Progress = operation.DeviceReportedProgress * 0.95;
            }
        }

        /// <summary>
        /// Runs on every payload change of the attached operation, including payloads that do not
        /// name this component.
        /// </summary>
        private void m_operation_PayloadChanged(object sender, EventArgs e)
        {
            if (m_payload != null)
            {
                // The handlers are removed before the membership check below, so a payload that
                // still names this component re-attaches them exactly once and never doubles them.
                m_operation.StepProportionChanged -= new EventHandler(m_operation_StepProportionChanged);
                m_operation.DeviceReportedProgressChanged -= new EventHandler(m_operation_DeviceReportedProgressChanged);

                // If a new payload arrives while this component is still updating, its update
                // ended without completing, so it is marked as an error.
                if (this.UpdateState == DeviceComponentUpdateState.Updating)
                {
                    this.UpdateState = DeviceComponentUpdateState.Error;
                    this.Progress = 1.1;
                }
            }

            // Cleared before the search so that a payload without this component leaves m_payload
            // null and the progress handlers detached.
            m_payload = null;
            
            // This component is included if any version in the new payload has the same name.
            // m_operation.Payload is assumed to be non-null here.
            foreach (var version in m_operation.Payload.ComponentVersions)
            {
                if (version.Name == this.Name)
                {
                    m_payload = m_operation.Payload;
                    // Progress is not reset here; a component that joins a later payload starts
                    // from its previous progress value until a handler updates it.
                    this.UpdateState = DeviceComponentUpdateState.Updating;
                    break;
                }
            }

            // Attached only after the loop has confirmed membership, which keeps the invariant
            // that the handlers are attached exactly when m_payload is non-null.
            if (m_payload != null)
            {
                m_operation.DeviceReportedProgressChanged += new EventHandler(m_operation_DeviceReportedProgressChanged);
                m_operation.StepProportionChanged += new EventHandler(m_operation_StepProportionChanged);
            }
        }

        /// <summary>
        /// Example: a step proportion of 0.4 during TransferringFile gives a progress of 0.38.
        /// </summary>
        private void m_operation_StepProportionChanged(object sender, EventArgs e)
        {
            var operation = sender as UpdateFirmwareOperation;
            if (operation != null) 
            {
                switch (operation.Step) 
                {
                    // These steps leave Progress unchanged; they are listed so the default case
                    // throws only for unknown steps.
                    case UpdateFirmwareStep.BeforeInitialize:
                    break;

                    case UpdateFirmwareStep.CheckingDeviceCapabilities:
                    case UpdateFirmwareStep.DeletingSetup:
                    case UpdateFirmwareStep.PreparingFileForSend:
                    case UpdateFirmwareStep.WaitingForFileRequest:
                    case UpdateFirmwareStep.ValidatingFileVersion:
                        break;

                    case UpdateFirmwareStep.Completed:
                    case UpdateFirmwareStep.Error:
                    case UpdateFirmwareStep.TimedOut:
                    case UpdateFirmwareStep.Finalizing:
                        break;

                    case UpdateFirmwareStep.TransferringFile:
                    case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                        // Only the transfer and post-update programming steps move the bar, again
                        // capped at 0.95.
                        this.Progress = m_operation.StepProportion * 0.95;
                        break;

                    default:
                    throw new UnexpectedEnumValueException("Step", (int)m_operation.Step, typeof(UpdateFirmwareStep));
                }
            }
        }

        private void m_forceFirmwareUpdate_ForceUpdateChanged(object sender, EventArgs e)
        {
            // Only ShouldUpdate depends on the force flag, so it is the one property re-announced
            // here.
            this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShouldUpdate"));
        }
    }
}
