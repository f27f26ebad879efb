/*
 * Builds the sensors list as input/sensor pairs. Each sensor in the node gets one row, and each
 * resolvable input key that no sensor uses gets a row paired with a NullSensor. The list is
 * rebuilt whenever the setup reports a change to its InputKey resources; the subscription is made
 * in the constructor and removed in Dispose. A rebuild restores the selection by matching input
 * keys, and if nothing matches, the current item moves to the first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal class SensorsCollectionViewModel : CollectionViewModelWithGrouping<SensorsNode, Sensor, InputSensorPairViewModel>
    {
        public SensorsCollectionViewModel(SensorsNode node, SmartCollection<Sensor, SensorsNode> sensors, Func<SensorsNode, Sensor, InputSensorPairViewModel> createSensorViewModel, Func<InputSensorPairViewModel, Sensor> getSensorFromViewModel, Func<InputSensorPairViewModel, string> getSensorGroupFromViewModel)
            : base(node, sensors, createSensorViewModel, getSensorFromViewModel, getSensorGroupFromViewModel, null)
        {
            // The handler is attached to the shared setup, so Dispose must detach it.
            SetupElement.Setup.ResourcesChanged += Setup_ResourcesChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SetupElement.Setup.ResourcesChanged -= Setup_ResourcesChanged;
            }

            base.Dispose(disposing);
        }

        protected override void UpdateItems()
        {
            // When the node is not in use, nothing is rebuilt and the list keeps its previous
            // items.
            if (SetupElement.InUse)
            {
                // The selection is copied before Items.Clear so that old rows can later be matched
                // against the newly created ones.
                List<InputSensorPairViewModel> selectedItemBackup = SelectedItems.ToList();

                Items.Clear(); //Clear list

                List<InputKey> remainingInputs = new List<InputKey>(SetupElement.Setup.GetResolvableResourceKeys<InputKey>()); //List to hold inputs that do not have assigned/paired sensors
                List<InputSensorPairViewModel> restoreSelectedItems = new List<InputSensorPairViewModel>();

                foreach (Sensor sensor in SetupElement.Sensors)
                {
                    InputKey inputKey = sensor.Input; //Note that the current input key can be null because not all sensors have defined an input.

                    InputSensorPairViewModel inputSensorVM = new InputSensorPairViewModel(sensor, inputKey, SetupElement.Setup);
                    Items.Add(inputSensorVM);

                    // Every view model is newly created here, so the old selection is matched by
                    // input key with ResourceKeyComparer instead of by reference.
                    if (selectedItemBackup.Any(vm => ResourceKeyComparer<InputKey>.Default.Equals(vm.InputKey, inputSensorVM.InputKey)))
                    {
                        restoreSelectedItems.Add(inputSensorVM);
                    }

                    if (inputKey != null)
                    {
                        //Remove the input key from the "remaining input keys list" since it already has a sensor assigned
                        for (int i = 0; i < remainingInputs.Count; i++)
                        {
                            // Inputs are matched by Name, which removes an input already paired
                            // with a sensor from the placeholder list.
                            if (remainingInputs[i].Name == inputKey.Name)
                            {
                                remainingInputs.RemoveAt(i);
                            }
                        }
                    }
                }

                // Unpaired inputs get a NullSensor placeholder so that every resolvable input
                // still shows up in the list.
                foreach (InputKey inputKey in remainingInputs)
                {
                    //For those inputs without a sensor assigned, create a Null sensor
                    NullSensor emptySensor = new NullSensor();

                    InputSensorPairViewModel inputSensorVM = new InputSensorPairViewModel(emptySensor, inputKey, SetupElement.Setup);
                    Items.Add(inputSensorVM);

                    if (selectedItemBackup.Any(vm => ResourceKeyComparer<InputKey>.Default.Equals(vm.InputKey, inputSensorVM.InputKey)))
                    {
                        restoreSelectedItems.Add(inputSensorVM);
                    }
                }

                // The selection is rebuilt from the new view models, since the old ones are no
                // longer in Items.
                SelectedItems.Clear();

                if (restoreSelectedItems.Any())
                {
                    foreach (InputSensorPairViewModel vm in restoreSelectedItems)
                    {
                        SelectedItems.Add(vm);
                    }
                }
                else if (Items.Any())
                {
                    // When no earlier selection could be restored, the first item becomes current.
                    ItemsView.MoveCurrentToFirst();
                }
            }
        }

        private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            // Only InputKey resource changes affect the pairing, so other resource types are
            // ignored.
            if (e.ResourceType == typeof(InputKey))
            {
                UpdateItems();
            }
        }
    }
}
