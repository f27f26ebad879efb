/*
 * Shows and drives a firmware update for one device from a code package, tracking how far each
 * device component has got. The constructor captures the components and the map of payloads to
 * components, then puts the dialog in its start state. Update() picks the payloads to send, orders
 * the components for display, builds an Ethernet update operation, hands it to the device and
 * listens to its events. Each operation event recomputes overall progress and the step text, and
 * may move the dialog to a final state and detach the operation. AllowClose alone decides whether
 * the close command is enabled.
 */
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.Toolset.Shell.Devices;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace DordaVio.Toolset.Shell.Devices
{
    public class UpdateDeviceFirmwareStatusViewModel : DisposableNotifyPropertyChangedBase
    {
        private static readonly PropertyChangedEventArgs m_allowCloseChangedArgs = new PropertyChangedEventArgs(nameof(AllowClose));
        private static readonly PropertyChangedEventArgs m_updateInProgressChangedArgs = new PropertyChangedEventArgs(nameof(UpdateInProgress));
        private static readonly PropertyChangedEventArgs m_progressChangedArgs = new PropertyChangedEventArgs(nameof(Progress));
        private static readonly PropertyChangedEventArgs m_stepSummaryChangedArgs = new PropertyChangedEventArgs(nameof(StepSummary));
        private static readonly PropertyChangedEventArgs m_operationSummaryChangedArgs = new PropertyChangedEventArgs(nameof(OperationSummary));

        private bool m_allowClose;
        private bool m_updateInProgress;
        private string m_stepSummary;
        private double m_progress;
        private CodePackage m_codePackage;
        /// <summary>
        /// Maps each payload to the components it carries; held by reference, not copied, and used
        /// to pick payloads and to find a component's display name.
        /// </summary>
        private readonly Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> m_payloads;
        /// <summary>
        /// Copy of the components passed in, so later changes to the caller's sequence do not
        /// affect progress sums or ordering.
        /// </summary>
        private readonly List<DeviceComponentViewModel> m_components;
        /// <summary>
        /// Refilled by OrderComponents on each Update; starts empty until then.
        /// </summary>
        public ObservableCollection<DeviceComponentViewModel> OrderedComponents { get; } = new ObservableCollection<DeviceComponentViewModel>();
        public UpdateDeviceFirmwareStatusViewModel(IFirmwareUpdateableDevice device, CodePackage codePackage, IEnumerable<DeviceComponentViewModel> components, Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> payloads)
        {
            m_components = components.ToList<DeviceComponentViewModel>();
            Device = device;
            Device.CanUpdateFirmwareChanged += Device_CanUpdateFirmwareChanged;

            m_codePackage = codePackage;
            m_payloads = payloads;

            // The command must exist before UpdateDialog runs, because setting AllowClose from
            // false to true calls UpdateCommands, which writes to CloseDialogCommand.
            CloseDialogCommand = new ParameterCommand<Window>(CloseDialog);

            UpdateDialog(UserInterfaceState.Start);
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the handler added in the constructor so the device no longer holds this view
            // model through its event.
            if (disposing && (Device != null))
            {
                Device.CanUpdateFirmwareChanged -= Device_CanUpdateFirmwareChanged;
                Device = null;
            }
        }

        private enum UserInterfaceState
        {
            Start,
            Updating,
            Completed,
            Error,
            Timeout,
            LoadingCodePackage
        }

        public IFirmwareUpdateableDevice Device { get; private set; }

        public bool UpdateInProgress
        {
            get { return m_updateInProgress; }
            private set { Set(m_updateInProgressChangedArgs, ref m_updateInProgress, value); }
        }

        public bool AllowClose
        {
            get { return m_allowClose; }
            private set
            {
                // Set returns true only when the value actually changes, so the command state is
                // refreshed only on a real change.
                if (Set(m_allowCloseChangedArgs, ref m_allowClose, value))
                {
                    UpdateCommands();
                }
            }
        }

        public string StepSummary
        {
            get { return m_stepSummary; }
            private set { Set(m_stepSummaryChangedArgs, ref m_stepSummary, value); }
        }

        /// <summary>
        /// A plain property, so Operation_SummaryChanged raises its change notification by hand.
        /// </summary>
        public string OperationSummary { get; private set; }

        public UpdateFirmwareOperation Operation { get; private set; }

        public double Progress
        {
            get { return m_progress; }
            private set { Set(m_progressChangedArgs, ref m_progress, value); }
        }

        public ParameterCommand<Window> CloseDialogCommand { get; set; }

        public void Update()
        {
            // The dialog enters the Updating state, which disables closing, before the operation
            // is built and handed to the device.
            UpdateDialog(UserInterfaceState.Updating);
            CreateOperation();
            UpdateCommands();
        }

        private void Device_CanUpdateFirmwareChanged(object sender, EventArgs e)
        {
            // Command state depends only on AllowClose, so a change in the device's ability to
            // update just re-applies it.
            UpdateCommands();
        }

        private void CreateOperation()
        {
            // Calling Update again first drops the previous operation's handlers and component
            // links.
            if (Operation != null)
            {
                CleanupOperation();
            }

            List<CodeLoadingPayload> payloadsToUpdate = new List<CodeLoadingPayload>();
            // A payload is chosen when at least one of its components is marked ShouldUpdate.
            foreach (KeyValuePair<CodeLoadingPayload, List<DeviceComponentViewModel>> payload in m_payloads)
            {
                if (payload.Value.Any(vm => vm.ShouldUpdate))
                {
                    payloadsToUpdate.Add(payload.Key);
                }
            }

            // Dependencies are taken from every code file in the manifest, not only from files
            // chosen above.
            foreach (CodeFile codeFile in m_codePackage.Manifest.CodeFiles)
            {
                if (codeFile.Dependencies != null)
                {
                    var depCodeFile = codeFile;
                    foreach (Dependency dependency in depCodeFile.Dependencies.Content)
                    {

                        // Matches a dependency to a payload by its code file's display name; with
                        // several matches the first key in dictionary order wins, and with none
                        // the dependency is ignored.
                        CodeLoadingPayload key = (from p in m_payloads
                                                       select p.Key into k
                                                       where k.CodeFile.DisplayName == dependency.Name
                                                       select k).FirstOrDefault();

                        if (key != null)
                        {
                            // Set on every matched dependency payload, including ones already
                            // chosen for their own components.
                            key.SendEvenIfUpdatesFail = true;

                            if (!payloadsToUpdate.Contains(key))
                            {
                                payloadsToUpdate.Add(key);
                            }
                        }
                    }
                }
            }

            if (payloadsToUpdate.Any())
            {
                // Sorts the chosen payloads into manifest order; a payload whose code file is not
                // in the manifest gets index -1 and sorts first.
                payloadsToUpdate = (from payload in payloadsToUpdate
                                    orderby m_codePackage.Manifest.CodeFiles.IndexOf(payload.CodeFile)
                                    select payload).ToList();

                // Only the payload that ends up last after sorting is flagged; with no payloads
                // nothing is flagged.
                payloadsToUpdate.Last().IsLastPayload = true;
            }

            OrderComponents(payloadsToUpdate);
            // The manifest's timeout in seconds becomes the per-send timeout of the operation.
            Operation = new UpdateEthernetFirmwareOperation(payloadsToUpdate, m_codePackage, TimeSpan.FromSeconds(m_codePackage.Manifest.SendTimeoutSeconds));
            Operation.StepChanged += Operation_StepChanged;
            Operation.StepProportionChanged += Operation_StepProportionChanged;
            Operation.SummaryChanged += Operation_SummaryChanged;
            Operation.DeviceReportedStageChanged += Operation_DeviceReportedStageChanged;

            // Components of chosen payloads follow the new operation; components of every other
            // payload are marked skipped.
            foreach (KeyValuePair<CodeLoadingPayload, List<DeviceComponentViewModel>> payload in m_payloads)
            {
                if (payloadsToUpdate.Contains(payload.Key))
                {
                    foreach (DeviceComponentViewModel component in payload.Value)
                    {
                        component.SetOperation(Operation);
                    }
                }
                else
                {
                    foreach (DeviceComponentViewModel component in payload.Value)
                    {
                        component.Skip();
                    }
                }
            }

            // Called last, once handlers are attached and components are linked, so events from
            // the device reach them.
            Device.BeginFirmwareUpdate(Operation);
        }

        /// <summary>
        /// Builds the display order from each chosen payload's component-name list and shows the
        /// first name of each list in the status window.
        /// </summary>
        private void OrderComponents(List<CodeLoadingPayload> payloadsToUpdate)
        {
            List<string> orderComponentNames = new List<string>();
            List<string> visibleComponents = new List<string>();

            foreach (CodeLoadingPayload payload in payloadsToUpdate)
                if (!String.IsNullOrEmpty(payload.ComponentNamesString))
                {
                    // For "[Main, Boot]" the brackets are trimmed and the split gives "Main" and "
                    // Boot"; "Main" becomes visible and both trimmed names join the order list.
                    var tempArray = payload.ComponentNamesString.Trim('[', ']').Split(',');
                    visibleComponents.Add(tempArray[0].Trim());

                    foreach (var entry in tempArray)
                        orderComponentNames.Add(entry.Trim());
                }

            m_components.Where(component => visibleComponents.Contains(component.Name)).ToList()
                .ForEach(component =>
                {
                    component.ShowInTheStatusWindow = true;
                    CodeLoadingPayload payloadWithTheComponet = null;
                    // A visible component takes its display name from the code file of the first
                    // payload found to contain it.
                    if (m_payloads.Any(p => p.Value.Contains(component)))
                    {
                        payloadWithTheComponet = m_payloads.First(p => p.Value.Contains(component)).Key;
                        component.DisplayName = payloadWithTheComponet.CodeFile.DisplayName;
                    }
                    return;
                });


            // Components are ordered by first position in the name list; unlisted ones get
            // int.MaxValue and go to the end, keeping their original relative order.
            var orderedComponents = from component in m_components
                                    orderby orderComponentNames.IndexOf(component.Name) != -1 ? orderComponentNames.IndexOf(component.Name) : int.MaxValue
                                    select component;

            OrderedComponents.Clear();
            OrderedComponents.AddRange(orderedComponents);
        }

        /// <summary>
        /// Detaches every component and unsubscribes from the operation before clearing it, so
        /// later events from that operation are not handled here.
        /// </summary>
        private void CleanupOperation()
        {
            foreach (DeviceComponentViewModel componentVM in m_components)
            {
                componentVM.SetOperation(null);
            }

            if (Operation != null)
            {
                Operation.StepChanged -= Operation_StepChanged;
                Operation.StepProportionChanged -= Operation_StepProportionChanged;
                Operation.SummaryChanged -= Operation_SummaryChanged;
                Operation.DeviceReportedStageChanged -= Operation_DeviceReportedStageChanged;
                Operation = null;
            }
        }

        private void Operation_StepChanged(object sender, EventArgs e)
        {
            SynchronizeProgress();
        }

        private void Operation_StepProportionChanged(object sender, EventArgs e)
        {
            SynchronizeProgress();
        }

        private void Operation_SummaryChanged(object sender, EventArgs e)
        {
            // Notification is raised only when the summary text actually differs.
            if (OperationSummary != Operation.Summary)
            {
                OperationSummary = Operation.Summary;
                OnPropertyChanged(m_operationSummaryChangedArgs);
            }

            SynchronizeProgress();
        }

        private void Operation_DeviceReportedStageChanged(object sender, EventArgs e)
        {
            SynchronizeProgress();
        }

        private void SynchronizeProgress()
        {
            // Maps the average component progress onto 0.1 to 1.0: values 0.5 and 1.0 over two
            // components give 0.1 + 0.9 * 1.5 / 2 = 0.775, and all zeros give 0.1.
            Progress = 0.1 + (0.9 * m_components.Sum(componentVM => componentVM.Progress)) / m_components.Count;

            switch (Operation.Step)
            {
                case UpdateFirmwareStep.BeforeInitialize:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_BeforeInitialize;
                    break;
                case UpdateFirmwareStep.CheckingDeviceCapabilities:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_CheckingDeviceCapabilities;
                    break;
                case UpdateFirmwareStep.DeletingSetup:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_DeletingSetup;
                    break;
                case UpdateFirmwareStep.PreparingFileForSend:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_PreparingFileForSend;
                    break;
                case UpdateFirmwareStep.WaitingForFileRequest:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_WaitingForFileRequest;
                    break;
                case UpdateFirmwareStep.TransferringFile:
                    // When the operation supports progress updates, the device's own stage text
                    // replaces the fixed resource text for this and the next two steps.
                    StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Properties.Resources.UpdateFirmwareStep_TransferringFile;
                    break;
                case UpdateFirmwareStep.ValidatingFileVersion:
                    StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Properties.Resources.UpdateFirmwareStep_ValidatingFileVersion;
                    break;
                case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
                    StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Properties.Resources.UpdateFirmwareStep_WaitingForPostUpdateProgramming;
                    break;
                case UpdateFirmwareStep.Completed:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_Completed;
                    // A Completed step while files are still queued leaves the dialog in the
                    // Updating state; only the last file ends it.
                    if (Operation.CodeFileQueueLength == 0)
                        UpdateDialog(UserInterfaceState.Completed);

                    break;
                case UpdateFirmwareStep.Error:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_Error;
                    // The dialog state is set before cleanup, and cleanup clears Operation, so
                    // nothing after this point reads it.
                    UpdateDialog(UserInterfaceState.Error);
                    CleanupOperation();
                    break;
                case UpdateFirmwareStep.TimedOut:
                    // The manifest's own timeout message is preferred over the built-in text when
                    // it is not empty.
                    if (!string.IsNullOrEmpty(m_codePackage.Manifest.SendTimeoutMessage))
                    {
                        StepSummary = m_codePackage.Manifest.SendTimeoutMessage;
                    }
                    else
                    {
                        StepSummary = Properties.Resources.UpdateFirmwareStep_TimedOut;
                    }

                    UpdateDialog(UserInterfaceState.Timeout);
                    CleanupOperation();
                    break;
                case UpdateFirmwareStep.Finalizing:
                    StepSummary = Properties.Resources.UpdateFirmwareStep_Finalizing;
                    // Detaches the operation without changing the dialog state, so closing stays
                    // as the earlier steps left it.
                    CleanupOperation();
                    break;
                default:
                    // Any step not listed above is reported as an unexpected enum value.
                    throw new UnexpectedEnumValueException("Step", (int)Operation.Step, typeof(UpdateFirmwareStep));
            }

            // Runs after any state change above so the close command matches the new AllowClose.
            UpdateCommands();
        }

        private void UpdateCommands()
        {
            CloseDialogCommand.IsExecuteDisabled = !AllowClose;
        }

        /// <summary>
        /// Completed, Error and Timeout all allow closing but leave UpdateInProgress true; only the
        /// Start state sets it false.
        /// </summary>
        private void UpdateDialog(UserInterfaceState state)
        {
            switch (state)
            {
                case UserInterfaceState.Start:
                    AllowClose = true;
                    UpdateInProgress = false;
                    break;
                case UserInterfaceState.Updating:
                    AllowClose = false;
                    UpdateInProgress = true;
                    break;
                case UserInterfaceState.Completed:
                    AllowClose = true;
                    UpdateInProgress = true;
                    break;
                case UserInterfaceState.Error:
                    AllowClose = true;
                    UpdateInProgress = true;
                    break;
                case UserInterfaceState.Timeout:
                    AllowClose = true;
                    UpdateInProgress = true;
                    break;
                default:
                    // Any other state, including LoadingCodePackage, raises an unexpected enum
                    // value exception.
                    throw new UnexpectedEnumValueException(nameof(state), (int)state, typeof(UserInterfaceState));
            }
        }

        private void CloseDialog(Window window)
        {
            // The window arrives as the command parameter from the view.
            window.Close();
        }
    }
}
