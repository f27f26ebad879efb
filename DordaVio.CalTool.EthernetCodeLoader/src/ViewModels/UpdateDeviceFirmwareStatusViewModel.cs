/*
 * Drives the firmware update status window. When Update is called, it picks the code-loading
 * payloads to send: those with any selected component, plus every payload that another code file
 * depends on. It sorts them into manifest order and hands them to an
 * UpdateEthernetFirmwareOperation that the device starts. All four operation events lead to
 * SynchronizeProgress, which recomputes overall progress from the component view models and turns
 * the current step into summary text and a dialog state. Components are tied to the operation
 * through SetOperation and untied by CleanupOperation on error, timeout or finalizing. Closing is
 * allowed only while AllowClose is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;
using Qualefen.UI;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.CalTool.EthernetCodeLoader.Extensions;
using DordaVio.CalTool.EthernetCodeLoader.Properties;
using DordaVio.Toolset.ViewModels;
using ErrorEventArgs = DordaVio.CodeLoading.ErrorEventArgs;

namespace DordaVio.CalTool.EthernetCodeLoader.ViewModels
{
	/// <summary>
	/// ViewModel for update device firmware status window.
	/// </summary>
	internal class UpdateDeviceFirmwareStatusViewModel : NotifyPropertyChangedBase
	{
		/// <summary>
		/// Shared argument objects for Set, so each change notification reuses one instance per
		/// property name.
		/// </summary>
		private static readonly PropertyChangedEventArgs m_allowCloseChangedArgs = new PropertyChangedEventArgs("AllowClose");
		private static readonly PropertyChangedEventArgs m_updateInProgressChangedArgs = new PropertyChangedEventArgs("UpdateInProgress");
		private static readonly PropertyChangedEventArgs m_progressChangedArgs = new PropertyChangedEventArgs("Progress");
		private static readonly PropertyChangedEventArgs m_stepSummaryChangedArgs = new PropertyChangedEventArgs("StepSummary");
		private static readonly PropertyChangedEventArgs m_operationSummaryChangedArgs = new PropertyChangedEventArgs("OperationSummary");

		private bool m_allowClose;
		private bool m_updateInProgress;
		private string m_stepSummary;
		private double m_progress;

		/// <summary>
		/// Dialog states; UpdateDialog turns a state into the AllowClose and UpdateInProgress
		/// flags.
		/// </summary>
		enum UserInterfaceState
		{
			Start,				// Initial state
			Updating,			// Updating has been initiated
			Completed,			// Updating has completed successfully
			Error,				// An error has occurred during update
			Timeout,			// A timeout has occurred
			LoadingCodePackage	// While code package is loading
		}

		private Qualefen.Chp.CodePackage.CodePackage m_codePackage;
		/// <summary>
		/// Maps each payload to the components it carries; a payload is sent when any of those
		/// components has ShouldUpdate set.
		/// </summary>
		private readonly Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> m_payloads;

		/// <summary>
		/// Components in the order they were passed in; OrderedComponents is the view-facing copy
		/// that OrderComponents rebuilds.
		/// </summary>
		private readonly List<DeviceComponentViewModel> m_components;
		public ObservableCollection<DeviceComponentViewModel> OrderedComponents { get; } = new ObservableCollection<DeviceComponentViewModel>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public UpdateDeviceFirmwareStatusViewModel(EthernetDevice device, Qualefen.Chp.CodePackage.CodePackage codePackage, IEnumerable<DeviceComponentViewModel> components, Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> payloads)
		{
			// Copied once into a list, so its count and order stay fixed for SynchronizeProgress
			// and OrderComponents.
			m_components = components.ToList();
			Device = device;
			// Stays subscribed for the window's lifetime and is removed only in CloseDialog.
			Device.FirmwareError += Device_FirmwareError;
			m_codePackage = codePackage;
			m_payloads = payloads;
			CloseDialogCommand = new SimpleCommand<Window>(CloseDialog);
			// Before Update runs, the dialog can be closed and shows no update in progress.
			UpdateDialog(UserInterfaceState.Start);
		}

		public EthernetDevice Device { get; private set; }

		public bool UpdateInProgress
		{
			get { return m_updateInProgress; }
			private set
			{
				Set(m_updateInProgressChangedArgs, ref m_updateInProgress, value);
			}
		}

		private void CreateOperation()
		{
            // Detaches any earlier operation's handlers and component links, so its events stop
            // driving this view model.
            if (Operation != null)
            {
                CleanupOperation();
            }

            // Determine the payloads which will be updated because the user selected one or more components.
            var desiredPayloads = new List<CodeLoadingPayload>();
            foreach (var kvp in m_payloads)
            {
                if (kvp.Value.Any(vm => vm.ShouldUpdate))
                {
                    desiredPayloads.Add(kvp.Key);
                }
            }

	        // Every manifest entry is cast to CodeFile. A depended-on payload is sent and flagged
	        // SendEvenIfUpdatesFail even when none of its components were selected. For example,
	        // if file A depends on B and only A's component is chosen, both A and B are sent.
	        foreach (var cf in m_codePackage.Manifest.CodeFiles)
	        {
	            CodeFile codeFile = (CodeFile) cf;
	            if (codeFile.Dependencies != null)
	            {
	                foreach (var dependency in codeFile.Dependencies.Content)
	                {
	                    // Dependencies are matched by code file display name; if several payloads
	                    // share that name, only the first in dictionary order is used.
	                    var dependedPayload = m_payloads.Select(p => p.Key).FirstOrDefault(k => k.CodeFile.DisplayName == dependency.Name);
	                    if (dependedPayload != null)
	                    {
	                        dependedPayload.SendEvenIfUpdatesFail = true;
	                        if (!desiredPayloads.Contains(dependedPayload))
	                            desiredPayloads.Add(dependedPayload);
	                    }
	                }
	            }
	        }

	        if (desiredPayloads.Any())
            {
                // Sorts by position in the manifest so sending follows manifest order rather than
                // dictionary order. Only the last payload in that order is marked IsLastPayload.
                desiredPayloads = desiredPayloads.OrderBy(payload => m_codePackage.Manifest.CodeFiles.IndexOf(payload.CodeFile)).ToList();
                desiredPayloads.Last().IsLastPayload = true;
            }

	        // Fills OrderedComponents before the operation exists, so the view shows its list
	        // before any progress event arrives.
	        OrderComponents(desiredPayloads);

			// The send timeout comes from the manifest, in seconds.
			Operation = new UpdateEthernetFirmwareOperation(desiredPayloads, m_codePackage, TimeSpan.FromSeconds(m_codePackage.Manifest.SendTimeoutSeconds));
			Operation.StepChanged += Operation_StepChanged;
			Operation.StepProportionChanged += Operation_StepProportionChanged;
			Operation.SummaryChanged += Operation_SummaryChanged;
			Operation.DeviceReportedStageChanged += Operation_DeviceReportedStageChanged;

			// Each component is either linked to the new operation or marked skipped, so
			// unselected components show as skipped rather than pending.
			foreach (var kvp in m_payloads)
			{
				if (desiredPayloads.Contains(kvp.Key))
				{
					foreach (DeviceComponentViewModel vm in kvp.Value)
					{
						vm.SetOperation(Operation);
					}
				}
				else
				{
					foreach (DeviceComponentViewModel vm in kvp.Value)
					{
						vm.Skip();
					}
				}
			}
            // Called last, so all handlers and component links are in place before the device can
            // raise any event.
            Device.BeginFirmwareUpdate(Operation);
		}

		private void OrderComponents(IEnumerable<CodeLoadingPayload> payloadsToUpdate)
		{
			//parse componentsnames first for the right order
			List<string> orderComponentNames = new List<string>();
			List<string> visibleComponents = new List<string>();
			Dictionary<string, string> visibleComponentsDisplayNames = new Dictionary<string, string>();
			foreach (CodeLoadingPayload clp in payloadsToUpdate)
			{
				if (!string.IsNullOrEmpty(clp.ComponentNamesString))
				{
					// ComponentNamesString takes the form "[Main, Boot]": brackets are trimmed,
					// the text is split on commas and each name is trimmed. Main becomes the
					// visible component, labelled with the code file's display name, and the order
					// list gets Main at 0 and Boot at 1. If two payloads share a first name,
					// Dictionary.Add throws.
					var names = clp.ComponentNamesString.Trim('[', ']').Split(',');
					visibleComponents.Add(names[0].Trim());
					visibleComponentsDisplayNames.Add(names[0].Trim(), clp.CodeFile.DisplayName);
					foreach (string name in names)
					{
						orderComponentNames.Add(name.Trim());
					}
				}
			}
			// ToList is needed because ForEach is a List method; only the first-named component of
			// each payload is shown in the window.
			m_components.Where(component => visibleComponents.Contains(component.Name)).ToList().ForEach(component =>
			{
				component.ShowInTheStatusWindow = true;
				component.DisplayName = visibleComponentsDisplayNames[component.Name];
			});
			// Components named in no payload sort with Int32.MaxValue, and OrderBy is stable, so
			// they keep their original relative order at the end. A name listed twice takes its
			// first position.
			var componentList = m_components.OrderBy(component =>
			{
				int pos = orderComponentNames.IndexOf(component.Name);
				if (pos != -1)
					return pos;
				else
					return Int32.MaxValue;
			});
			OrderedComponents.Clear();
			OrderedComponents.AddRange(componentList);
		}

		private void CleanupOperation()
		{
			// Unlinks every component, not only those that were sent.
			foreach (DeviceComponentViewModel vm in m_components)
			{
				vm.SetOperation(null);
			}
			if (Operation != null)
			{
				Operation.StepChanged -= Operation_StepChanged;
				Operation.StepProportionChanged -= Operation_StepProportionChanged;
				Operation.SummaryChanged -= Operation_SummaryChanged;
				Operation.DeviceReportedStageChanged -= Operation_DeviceReportedStageChanged;
				// Once Operation is null, events from the old operation no longer reach
				// SynchronizeProgress.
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
			SynchronizeProgress();
		}

		private void Operation_DeviceReportedStageChanged(object sender, EventArgs e)
		{
			SynchronizeProgress();
		}

		private void SynchronizeProgress()
		{
			// A fixed 10% plus 90% of the average component progress. For example, components at
			// 1, 0.5 and 0 average 0.5, which gives 0.10 + 0.45 = 0.55.
			Progress = 0.10 + 0.90 * (m_components.Sum(componentVM => componentVM.Progress) / m_components.Count);
			switch (Operation.Step)
			{
				case UpdateFirmwareStep.BeforeInitialize:
					StepSummary = Resources.UpdateFirmwareStep_BeforeInitialize;
					break;
				case UpdateFirmwareStep.CheckingDeviceCapabilities:
					StepSummary = Resources.UpdateFirmwareStep_CheckingDeviceCapabilities;
					break;
				case UpdateFirmwareStep.DeletingSetup:
					StepSummary = Resources.UpdateFirmwareStep_DeletingSetup;
					break;
				case UpdateFirmwareStep.PreparingFileForSend:
					StepSummary = Resources.UpdateFirmwareStep_PreparingFileForSend;
					break;
				case UpdateFirmwareStep.WaitingForFileRequest:
					StepSummary = Resources.UpdateFirmwareStep_WaitingForFileRequest;
					break;
				case UpdateFirmwareStep.TransferringFile:
					// When the device reports its own progress, its stage text replaces the
					// generic resource string; the same applies to the next two steps.
					StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Resources.UpdateFirmwareStep_TransferringFile;
					break;
				case UpdateFirmwareStep.WaitingForPostUpdateProgramming:
					StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Resources.UpdateFirmwareStep_WaitingForPostUpdateProgramming;
					break;
				case UpdateFirmwareStep.ValidatingFileVersion:
					StepSummary = Operation.SupportsProgressUpdates ? Operation.DeviceReportedStage : Resources.UpdateFirmwareStep_ValidatingFileVersion;
					break;
				case UpdateFirmwareStep.Completed:
					StepSummary = Resources.UpdateFirmwareStep_Completed;
					// Completed can be reached once per code file; the dialog becomes closable
					// only when no code files remain queued.
					if (Operation.CodeFileQueueLength == 0)
					{
						UpdateDialog(UserInterfaceState.Completed);
					}
					break;
				case UpdateFirmwareStep.Error:
					StepSummary = Resources.UpdateFirmwareStep_Error;
					UpdateDialog(UserInterfaceState.Error);
					// The dialog state is set before cleanup, because cleanup clears Operation.
					CleanupOperation();
					break;
				case UpdateFirmwareStep.TimedOut:
					// A timeout message from the manifest takes precedence over the generic text.
					if (!string.IsNullOrEmpty(m_codePackage.Manifest.SendTimeoutMessage))
					{
						StepSummary = m_codePackage.Manifest.SendTimeoutMessage;
					}
					else
					{
						StepSummary = Resources.UpdateFirmwareStep_TimedOut;
					}
					UpdateDialog(UserInterfaceState.Timeout);
					CleanupOperation();
					break;
				case UpdateFirmwareStep.Finalizing:
					StepSummary = Resources.UpdateFirmwareStep_Finalizing;
					// Cleans up without changing the dialog state, so AllowClose keeps whatever
					// value it already has.
					CleanupOperation();
					break;
				default:
					// Any step not listed above throws rather than leaving a stale summary.
					throw new UnexpectedEnumValueException(
						"Step",
						(int)Operation.Step,
						typeof(UpdateFirmwareStep));
			}
		}

		/// <summary>
		/// Only the Updating state locks the dialog; Start, Completed, Error and Timeout all allow
		/// closing.
		/// </summary>
		private void UpdateDialog(UserInterfaceState state)
		{
			switch (state)
			{
				case UserInterfaceState.Start:
					{
						AllowClose = true;
						UpdateInProgress = false;
						break;
					}
				case UserInterfaceState.Updating:
					{
						AllowClose = false;
						UpdateInProgress = true;
						break;
					}
				case UserInterfaceState.Completed:
					{
						AllowClose = true;
						UpdateInProgress = false;
						break;
					}
				case UserInterfaceState.Error:
					{
						AllowClose = true;
						UpdateInProgress = false;
						break;
					}
				case UserInterfaceState.Timeout:
					{
						AllowClose = true;
						UpdateInProgress = false;
						break;
					}
				default:
					// Any state not handled above throws.
					throw new UnexpectedEnumValueException("state", (int)state, typeof(UserInterfaceState));
			}
		}

		#region public: Update, AllowClose

		/// <summary>
		/// Start firmware update.
		/// </summary>
		public void Update()
		{
			// The dialog is locked before the operation is built, so it cannot be closed while
			// setup runs.
			UpdateDialog(UserInterfaceState.Updating);
			CreateOperation();
		}

		/// <summary>
		/// Gets a value indicating whether or not it is OK to close the dialog box.
		/// </summary>
		public bool AllowClose
		{
			get { return m_allowClose; }
			private set
			{
				Set(m_allowCloseChangedArgs, ref m_allowClose, value);
			}
		}

		/// <summary>
		/// Gets the step summary.
		/// </summary>
		public string StepSummary
		{
			get { return m_stepSummary; }
			private set
			{
				Set(m_stepSummaryChangedArgs, ref m_stepSummary, value);
			}
		}

		/// <summary>
		/// Gets the operation summary.
		/// </summary>
		public string OperationSummary { get; private set; }

		/// <summary>
		/// Gets the <see cref="UpdateEthernetFirmwareOperation"/> object.
		/// </summary>
		public UpdateEthernetFirmwareOperation Operation { get; private set; }

		/// <summary>
		/// Gets the current progress.
		/// </summary>
		public double Progress
		{
			get { return m_progress; }
			private set
			{
				Set(m_progressChangedArgs, ref m_progress, value);
			}
		}

		#endregion

		#region public: CloseDialogCommand
		public SimpleCommand<Window> CloseDialogCommand { get; set; }

		/// <summary>
		/// Does nothing while AllowClose is false. The device handler is removed before the window
		/// closes, so later device errors no longer change this view model.
		/// </summary>
		private void CloseDialog(Window window)
		{
			if (AllowClose)
			{
				Device.FirmwareError -= Device_FirmwareError;
				window.Close();
				if (Closed != null)
				{
					Closed(this, EventArgs.Empty);
				}
			}
		}
		#endregion

		void Device_FirmwareError(object sender, EventArgs e)
		{
			// Only ErrorEventArgs carry a message; other argument types leave StepSummary
			// unchanged.
			var args = e as ErrorEventArgs;
			if (args != null)
			{
				StepSummary = args.Value;
			}
		}

		/// <summary>
		/// Occurs when close button is clicked.
		/// </summary>
		public event EventHandler Closed;
	}
}
