/*
 * Presents one LED pattern, with its LEDs and conditions, for editing. One LedViewModel per LED is
 * built once at construction. Conditions mirrors the model's condition list by being rebuilt
 * whenever that list changes, and a separate selection list drives the remove command. Enabled
 * state and the cluster's display templates are passed through from the model and cluster, and
 * Dispose detaches from the pattern's events.
 */
namespace DordaVio.Toolset.Setups.ViewModels.Leds {

    using System;
    using System.Windows.Input;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows.Controls;
    using DordaVio.Toolset.Setups.Leds;
    using DordaVio.Toolset.ViewModels;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class PatternViewModel : ViewModelBase {

        internal PatternViewModel(LedCluster cluster, LedPattern pattern)
            : base(pattern) {

            m_cluster = cluster;

            // Leds is filled once from the pattern, and no handler here follows later changes to
            // the pattern's LED list.
            Leds = new ObservableCollection<LedViewModel>();
            foreach (var led in pattern.Leds) {
                Leds.Add(new LedViewModel(led));
            }

            // The cast to SetupElement is what gives access to the IsEnabledChanged event, which
            // is relayed as an IsEnabled notification.
            var patternElement = (SetupElement)Pattern;
            patternElement.IsEnabledChanged += Pattern_IsEnabledChanged;
            Pattern.Conditions.CollectionChanged += Conditions_CollectionChanged;

            Conditions = new ObservableCollection<LedConditionViewModel>(Pattern.Conditions.Select(condition => new LedConditionViewModel(condition)));
            SelectedConditions = new ObservableCollection<LedConditionViewModel>();
            SelectedConditions.CollectionChanged += SelectedConditions_CollectionChanged;

            AddConditionCommand = new ParameterlessCommand(AddCondition);
            // Remove starts disabled because the selection starts empty.
            RemoveConditionsCommand = new ParameterlessCommand(RemoveConditions) {IsExecuteDisabled = true};
        }

        protected override void Dispose(Boolean disposing) {

            if (disposing) {
                if (Pattern != null) {
                    var patternElement = (SetupElement)Pattern;
                    patternElement.IsEnabledChanged -= Pattern_IsEnabledChanged;
                    Pattern.Conditions.CollectionChanged -= Conditions_CollectionChanged;
                }
            }

            base.Dispose(disposing);
        }

        public Boolean IsEnabled {
            get {
                return Pattern.IsEnabled;
            }
            set {
                Pattern.IsEnabled = value;
            }
        }

        public String ClusterName {
            get {
                // Assumes the pattern's parent is a LedConfiguration; any other parent makes the
                // cast throw.
                return ((LedConfiguration)Pattern.Parent).ClusterKey.Name;
            }
        }

        public LedPattern Pattern {
            get {
                // Uses as, so a non-pattern element yields null, which Dispose checks for.
                return this.SetupElement as LedPattern;
            }
        }

        public ControlTemplate Template {
            get {
                // A cluster that did not resolve gives null templates rather than an exception.
                if (m_cluster == null) {
                    return null;
                }
                return m_cluster.Template;
            }
        }

        public ControlTemplate CompactTemplate {
            get {
                if (m_cluster == null) {
                    return null;
                }
                return m_cluster.CompactTemplate;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public ObservableCollection<LedViewModel> Leds {
            get;
            private set;
        }

        private void Pattern_IsEnabledChanged(object sender, EventArgs e) {
            OnPropertyChanged(() => IsEnabled);
        }

        public ObservableCollection<LedConditionViewModel> Conditions {
            get;
            private set;
        }
        
        public ObservableCollection<LedConditionViewModel> SelectedConditions {
            get;
            private set;
        }

        /// <summary>
        /// Every change rebuilds all wrappers; adding one condition to three gives four new
        /// LedConditionViewModel objects, so wrappers still held in SelectedConditions are no
        /// longer members of Conditions.
        /// </summary>
        private void Conditions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            Conditions.Clear();
            Conditions.AddRange(Pattern.Conditions.Select(condition => new LedConditionViewModel(condition)));
        }

        public ParameterlessCommand AddConditionCommand {
            get;
            private set;
        }

        private void AddCondition() {
            
            // Last() relies on this Add having already triggered the rebuild of Conditions and on
            // the new condition sitting at the end.
            Pattern.Conditions.Add();

            SelectedConditions.Clear();
            SelectedConditions.Add(Conditions.Last());
        }

        public ParameterlessCommand RemoveConditionsCommand {
            get;
            private set;
        }

        private void RemoveConditions() {

            // The lazy Select is enumerated inside Remove, before the selection is cleared on the
            // next line.
            Pattern.Conditions.Remove(SelectedConditions.Select(vm => vm.Condition));
            SelectedConditions.Clear();
            
            // Selecting the first remaining condition keeps remove enabled, and with none left it
            // stays disabled.
            if (Conditions.Any()) {
                SelectedConditions.Add(Conditions.First());
            }
        }

        private void SelectedConditions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Remove is enabled exactly when at least one condition is selected.
            RemoveConditionsCommand.IsExecuteDisabled = !SelectedConditions.Any();
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public ICommand ToggleModeCommand {
            get {
                return null;
            }
        }

        private LedCluster m_cluster;
    }

}
