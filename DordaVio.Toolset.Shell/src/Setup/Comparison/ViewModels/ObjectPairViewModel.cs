/*
 * Models one node in a tree that compares a source and a target JSON setup object, where either
 * side may be missing but not both. The constructor builds child nodes and property pairs through
 * factories, picks out a fixed set of bookkeeping property pairs by display name, then derives the
 * comparison state, merge eligibility and child wiring, in that order, since each step reads what
 * the previous one set. Merge selection flows both ways: selecting a node disables selectors below
 * it, while selection changes in children bubble up as ChildrenAreAllSelectedForMergeChanged. Swap
 * mirrors the whole subtree, and Dispose detaches the handlers the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    public abstract class ObjectPairViewModel : NotifyPropertyChangedBase, IObjectPairViewModel
    {
        /// <summary>
        /// The event args below are static, shared by every instance and reused on each
        /// notification of the matching property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_displayNameChanged =
            new PropertyChangedEventArgs(nameof(DisplayName));

        private static readonly PropertyChangedEventArgs s_stateChanged = new PropertyChangedEventArgs(nameof(State));

        private static readonly PropertyChangedEventArgs s_mergeSelectorTextChanged =
            new PropertyChangedEventArgs(nameof(MergeSelectorText));

        private static readonly PropertyChangedEventArgs s_canNavigateToSourceChanged =
            new PropertyChangedEventArgs(nameof(CanNavigateToSource));

        private static readonly PropertyChangedEventArgs s_canNavigateToTargetChanged =
            new PropertyChangedEventArgs(nameof(CanNavigateToTarget));

        private static readonly PropertyChangedEventArgs s_canMergeChanged =
            new PropertyChangedEventArgs(nameof(CanMerge));

        private static readonly PropertyChangedEventArgs s_hashChanged = new PropertyChangedEventArgs(nameof(Hash));

        private static readonly PropertyChangedEventArgs s_isLockedChanged =
            new PropertyChangedEventArgs(nameof(IsLocked));

        private static readonly PropertyChangedEventArgs s_manufacturerStatusChanged =
            new PropertyChangedEventArgs(nameof(ManufacturerStatus));

        private static readonly PropertyChangedEventArgs s_uriChanged = new PropertyChangedEventArgs(nameof(Uri));

        private static readonly PropertyChangedEventArgs s_nameChanged = new PropertyChangedEventArgs(nameof(Name));

        private static readonly PropertyChangedEventArgs s_canAddChildrenChanged =
            new PropertyChangedEventArgs(nameof(CanAddChildren));

        private static readonly PropertyChangedEventArgs s_displaySourceMessageChanged =
            new PropertyChangedEventArgs(nameof(DisplaySourceMessage));

        private static readonly PropertyChangedEventArgs s_displayTargetMessageChanged =
            new PropertyChangedEventArgs(nameof(DisplayTargetMessage));

        private static readonly PropertyChangedEventArgs s_enableMergeSelectorChanged =
            new PropertyChangedEventArgs(nameof(EnableMergeSelector));

        private static readonly PropertyChangedEventArgs s_sourceManufacturerStatusChanged =
            new PropertyChangedEventArgs(nameof(SourceManufacturerStatus));

        private static readonly PropertyChangedEventArgs s_targetManufacturerStatusChanged =
            new PropertyChangedEventArgs(nameof(TargetManufacturerStatus));

        /// <summary>
        /// Display names of the bookkeeping property pairs; each also has a dedicated property and
        /// a cached change event args above.
        /// </summary>
        private const string s_uri = "Uri";
        private const string s_canMerge = "CanMerge";
        private const string s_isLocked = "IsLocked";
        private const string s_manufacturerStatus = "ManufacturerStatus";
        private const string s_hash = "Hash";
        private const string s_name = "Name";
        private const string s_canAddChildren = "CanAddChildren";
        /// <summary>
        /// Starts enabled; HookupChildren and a selected parent are what turn it off for a child.
        /// </summary>
        private bool m_enableMergeSelection = true;

        /// <summary>
        /// Names left out of Properties, so a difference in Name or Uri alone does not count in
        /// InitializeState; Hash and the manufacturer status are checked there separately.
        /// </summary>
        private static readonly IReadOnlyList<string> s_hiddenProperties = new[]
        {
            s_uri,
            s_canMerge,
            s_isLocked,
            s_manufacturerStatus,
            s_hash,
            s_name,
            s_canAddChildren
        };

        /// <summary>
        /// Child pairs from the factory, assigned once in the constructor.
        /// </summary>
        private readonly IEnumerable<IObjectPairViewModel> m_children;
        private readonly ISetupComparisonViewModel m_setupComparisonViewModel;
        private IEnumerable<IPropertyPairViewModel> m_properties;
        /// <summary>
        /// Eligibility cached by DeterminePairCanBeMerged; PairCanBeMerged narrows it further by
        /// the parents' ability to add children.
        /// </summary>
        private bool m_pairCanBeMerged;
        /// <summary>
        /// Raw JSON of each side; null means the object exists only on the other side. Swap
        /// exchanges the two.
        /// </summary>
        private JToken m_sourceToken;
        private JToken m_targetToken;
        private SetupComparisonState m_state;
        private string m_displayName;
        private bool m_isSelectedForMerge;

        protected ObjectPairViewModel(
            ISetupComparisonViewModel setupComparisonViewModel,
            JObject sourceObject,
            JObject targetObject,
            IObjectPairViewModelFactory objectPairFactory,
            string childrenPropertyName,
            IPropertyPairViewModelFactory propertyPairFactory)
        {
            if (setupComparisonViewModel == null)
            {
                throw new ArgumentNullException(nameof(setupComparisonViewModel));
            }

            // A pair needs at least one side; a single null side is how the one-sided states are
            // represented.
            if (sourceObject == null && targetObject == null)
            {
                throw new NotSupportedException("The source and the target objects cannot both be null.");
            }

            if (objectPairFactory == null)
            {
                throw new ArgumentNullException(nameof(objectPairFactory));
            }

            // An empty children property name is rejected with ArgumentNullException as well.
            if (string.IsNullOrEmpty(childrenPropertyName))
            {
                throw new ArgumentNullException(nameof(childrenPropertyName));
            }

            if (propertyPairFactory == null)
            {
                throw new ArgumentNullException(nameof(propertyPairFactory));
            }

            m_setupComparisonViewModel = setupComparisonViewModel;
            m_sourceToken = sourceObject;
            m_targetToken = targetObject;
            // Children are created before state is computed, because InitializeState compares the
            // children's states.
            m_children = objectPairFactory.Create(setupComparisonViewModel,
                childrenPropertyName, sourceObject, targetObject);
            // Order matters: properties must be set before InitializeState reads IsLocked, Hash
            // and ManufacturerStatus, state before DeterminePairCanBeMerged reads it, and
            // eligibility before HookupChildren decides whether to disable children's selectors.
            InitializeProperties(sourceObject, targetObject, propertyPairFactory);
            InitializeState();
            DeterminePairCanBeMerged();
            // The comparison view model keeps a reference to this handler until Dispose removes
            // it.
            m_setupComparisonViewModel.IsInMergeModeChanged += m_setupComparisonViewModel_IsInMergeModeChanged;
            HookupChildren();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the disposing path does work: it detaches from the comparison view model and
            // from each child's events.
            if (disposing)
            {
                if (m_setupComparisonViewModel != null)
                {
                    m_setupComparisonViewModel.IsInMergeModeChanged -= m_setupComparisonViewModel_IsInMergeModeChanged;
                }

                UnhookChildren();
            }
        }

        public ISetupComparisonViewModel SetupComparisonViewModel => m_setupComparisonViewModel;

        public string DisplayName
        {
            get => m_displayName;

            // Settable only by derived types; raises a change only when the text actually differs.
            protected set
            {
                if (m_displayName != value)
                {
                    m_displayName = value;
                    OnPropertyChanged(s_displayNameChanged);
                }
            }
        }

        public IPropertyPairViewModel Name { get; private set; }

        public IPropertyPairViewModel CanMerge { get; private set; }

        public bool PairCanBeMerged
        {
            get
            {
                // A NoDifferences pair returns false at the early check, since
                // DeterminePairCanBeMerged caches false for that state; for one-sided pairs the
                // parent on the receiving side must also accept children.
                var pairCanBeMerged = m_pairCanBeMerged;

                if (pairCanBeMerged == false) return false;

                switch (State)
                {
                    case SetupComparisonState.Differences:
                        break;
                    // Example: a node present only in the source, under a parent whose
                    // CanAddChildren target value is false, yields false even when CanMerge allows
                    // it.
                    case SetupComparisonState.OnlyExistsInSource:
                        pairCanBeMerged = TargetParentCanAddChildren;
                        break;
                    // Mirrors the case above, with the decision resting on the source-side parent
                    // flag.
                    case SetupComparisonState.OnlyExistsInTarget:
                        pairCanBeMerged = SourceParentCanAddChildren;
                        break;
                    case SetupComparisonState.NoDifferences:
                    default:
                        throw new UnexpectedEnumValueException(nameof(State), (int) State, typeof(SetupComparisonState));
                }

                return pairCanBeMerged;
            }
        }

        public IPropertyPairViewModel Hash { get; private set; }

        public IPropertyPairViewModel IsLocked { get; private set; }

        public IPropertyPairViewModel ManufacturerStatus { get; private set; }

        public IPropertyPairViewModel Uri { get; private set; }

        /// <summary>
        /// Both need a Uri value on that side and that side to be accessible; a missing Uri pair
        /// gives false.
        /// </summary>
        public bool CanNavigateToSource => Uri?.SourceValue != null && IsSourceAccessible;

        public bool CanNavigateToTarget => Uri?.TargetValue != null && IsTargetAccessible;

        public SetupComparisonState State
        {
            get => m_state;
            // Private setter used only by Swap; it also announces MergeSelectorText, which is
            // derived from the state.
            private set
            {
                if (m_state != value)
                {
                    m_state = value;
                    OnPropertyChanged(s_stateChanged);
                    OnPropertyChanged(s_mergeSelectorTextChanged);
                }
            }
        }

        /// <summary>
        /// Parsed anew from the ManufacturerStatus pair on each read.
        /// </summary>
        public ManufacturerStatus SourceManufacturerStatus => GetManufacturerStatus(true);

        public ManufacturerStatus TargetManufacturerStatus => GetManufacturerStatus(false);

        public IPropertyPairViewModel CanAddChildren { get; private set; }

        /// <summary>
        /// Set by the parent's HookupChildren from its CanAddChildren pair; defaults to false when
        /// nothing assigns it.
        /// </summary>
        public bool SourceParentCanAddChildren { get; set; }

        public bool TargetParentCanAddChildren { get; set; }

        public bool IsItemLocked
        {
            get
            {
                // A lock on either side locks the item: the source is read first and a true source
                // value skips the target. Values are cast directly, so each present value must be
                // a boxed bool.
                var isLocked = false;
                if (IsLocked != null)
                {
                    if (IsLocked.SourceValue != null)
                    {
                        isLocked = (bool) IsLocked.SourceValue;
                    }

                    if (!isLocked && IsLocked.TargetValue != null)
                    {
                        isLocked = (bool) IsLocked.TargetValue;
                    }
                }

                return isLocked;
            }
        }

        /// <summary>
        /// True only for locked items flagged as setup nodes; IsSetupNode is assigned from outside
        /// this class.
        /// </summary>
        public bool IsItemLockedSetupNode => IsItemLocked && IsSetupNode;

        public bool IsSetupNode { get; set; }

        public bool IsSelectedForMerge
        {
            get => m_isSelectedForMerge;

            set
            {
                // Changing selection flips the direct children's selectors, and each child's
                // EnableMergeSelector setter pushes the value further down, so selecting a node
                // disables every descendant's selector and deselecting re-enables them.
                if (m_isSelectedForMerge != value)
                {
                    m_isSelectedForMerge = value;

                    foreach (var child in Children)
                    {
                        child.EnableMergeSelector = !value;
                    }

                    // Raising the plain event lets the parent's handler bubble a
                    // ChildrenAreAllSelectedForMerge refresh upward.
                    OnIsSelectedForMergeChanged();
                }
            }
        }

        public event EventHandler IsSelectedForMergeChanged;
        
        private void OnIsSelectedForMergeChanged()
        {
            IsSelectedForMergeChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsSelectedForMerge)));
        }

        public bool DisplayMergeSelector
        {
            // Shown only in merge mode, and only for pairs that PairCanBeMerged allows.
            get { return SetupComparisonViewModel.IsInMergeMode && PairCanBeMerged; }
        }

        public bool DisplayMergeSelectChildren
        {
            get
            {
                if (!SetupComparisonViewModel.IsInMergeMode)
                {
                    return false;
                }

                // Recursive: true if any descendant at any depth could show a selector.
                return Children.Any(c => c.PairCanBeMerged || c.DisplayMergeSelectChildren);
            }
        }
        
        public bool ChildrenAreAllSelectedForMerge 
        { 
            get 
            {
                if (!SetupComparisonViewModel.IsInMergeMode)
                {
                    return false;
                }
                
                // Each child must be either unmergeable or selected, and the same must hold under
                // it. A node with no children returns true in merge mode, since All over an empty
                // sequence is true.
                return Children.All(c => c.ChildrenAreAllSelectedForMerge && (!c.PairCanBeMerged || c.IsSelectedForMerge));
            }
            
            // Does not check merge mode; selects or clears every mergeable descendant, depth
            // first.
            set
            {
                foreach (var child in Children)
                {
                    if (child.PairCanBeMerged)
                    {
                        child.IsSelectedForMerge = value;
                    }
                    
                    child.ChildrenAreAllSelectedForMerge = value;
                }
            }
        }

        /// <summary>
        /// Raised by the child handlers below, so a change deep in the tree reaches every ancestor
        /// one level at a time.
        /// </summary>
        public event EventHandler ChildrenAreAllSelectedForMergeChanged;

        public bool EnableMergeSelector
        {
            get { return m_enableMergeSelection; }

            set
            {
                // The notification fires only on a real change, but the value is pushed to the
                // children every time, so the subtree follows even when this node already had the
                // value.
                if (value != m_enableMergeSelection)
                {
                    m_enableMergeSelection = value;
                    OnPropertyChanged(s_enableMergeSelectorChanged);
                }

                foreach (var child in Children)
                {
                    child.EnableMergeSelector = value;
                }
            }
        }

        public string MergeSelectorText
        {
            get
            {
                // Maps each state to the action a merge would take on the target; an unknown enum
                // value throws.
                switch (State)
                {
                    case SetupComparisonState.NoDifferences:
                    {
                        return string.Empty;
                    }

                    case SetupComparisonState.Differences:
                    {
                        return SetupComparisonResources.ReplaceInTarget;
                    }

                    case SetupComparisonState.OnlyExistsInSource:
                    {
                        return SetupComparisonResources.AddToTarget;
                    }

                    case SetupComparisonState.OnlyExistsInTarget:
                    {
                        return SetupComparisonResources.RemoveFromTarget;
                    }

                    default:
                        throw new UnexpectedEnumValueException(nameof(State), (int) State, typeof(SetupComparisonState));
                }
            }
        }

        public bool DisplaySourceMessage
        {
            get
            {
                // Source takes precedence: DisplayTargetMessage is false whenever this is true, so
                // at most one message shows, and pairs without differences show neither.
                var displaySourceMessage = false;

                if (State != SetupComparisonState.NoDifferences)
                {
                    displaySourceMessage = !IsSourceAccessible;
                }

                return displaySourceMessage;
            }
        }

        public bool DisplayTargetMessage
        {
            get
            {
                var displayTargetMessage = false;

                if (!DisplaySourceMessage && State != SetupComparisonState.NoDifferences)
                {
                    displayTargetMessage = !IsTargetAccessible;
                }

                return displayTargetMessage;
            }
        }

        /// <summary>
        /// A side is inaccessible only when it is locked and also Hidden, so
        /// a locked node of another status stays accessible. A lock value that is not a bool counts as
        /// unlocked.
        /// </summary>
        public bool IsSourceAccessible =>
            !(IsLocked != null && IsLocked.SourceValue as bool? == true) || SourceManufacturerStatus != DordaVio.Toolset.Setups.ManufacturerStatus.Hidden;

        /// <summary>
        /// Same rule as IsSourceAccessible on the target values; for example a target that is
        /// locked and Hidden is inaccessible, while locked and None stays accessible.
        /// </summary>
        public bool IsTargetAccessible =>
            !(IsLocked != null && IsLocked.TargetValue as bool? == true) || TargetManufacturerStatus != DordaVio.Toolset.Setups.ManufacturerStatus.Hidden;

        public IEnumerable<IPropertyPairViewModel> Properties => m_properties;

        public IEnumerable<IObjectPairViewModel> Children => m_children;

        /// <summary>
        /// Lazy depth-first pre-order walk: each child comes before its own descendants, and this
        /// node itself is excluded.
        /// </summary>
        public IEnumerable<IObjectPairViewModel> RecursiveChildren
        {
            get
            {
                foreach (var child in Children)
                {
                    yield return child;

                    foreach (var c in child.RecursiveChildren)
                    {
                        yield return c;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as RecursiveChildren, with this node yielded first.
        /// </summary>
        public IEnumerable<IObjectPairViewModel> RecursiveChildrenIncludingSelf
        {
            get
            {
                yield return this;

                foreach (var child in Children)
                {
                    yield return child;

                    foreach (var c in child.RecursiveChildren)
                    {
                        yield return c;
                    }
                }
            }
        }

        private void InitializeProperties(JObject sourceObject, JObject targetObject,
            IPropertyPairViewModelFactory propertyPairFactory)
        {
            var properties =
                propertyPairFactory.Create(sourceObject, targetObject);

            // Hidden entries are still reachable through the dedicated members assigned below.
            // Matching is by display name and is case-sensitive.
            m_properties = properties
                .Where(p => !s_hiddenProperties.Contains(p.DisplayName))
                .ToList();

            // Each lookup yields null when the pair is absent and the first match when names
            // repeat; every reader of these pairs below checks for null.
            Name = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_name, StringComparison.Ordinal));

            CanMerge = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_canMerge, StringComparison.Ordinal));

            Hash = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_hash, StringComparison.Ordinal));

            IsLocked = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_isLocked, StringComparison.Ordinal));

            ManufacturerStatus = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_manufacturerStatus, StringComparison.Ordinal));

            Uri = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_uri, StringComparison.Ordinal));

            CanAddChildren = properties.FirstOrDefault(p =>
                p.DisplayName.Equals(s_canAddChildren, StringComparison.Ordinal));
        }

        /// <summary>
        /// Writes m_state directly rather than through State, so no change notification fires
        /// during construction.
        /// </summary>
        private void InitializeState()
        {
            // The constructor guarantees at least one token, so a null here settles a one-sided
            // state.
            if (m_sourceToken == null)
            {
                m_state = SetupComparisonState.OnlyExistsInTarget;

                return;
            }

            if (m_targetToken == null)
            {
                m_state = SetupComparisonState.OnlyExistsInSource;

                return;
            }

            var isSourceLocked = false;
            var isTargetLocked = false;

            if (IsLocked != null)
            {
                if (IsLocked.SourceValue != null)
                {
                    // Parsing the text form accepts any casing of true or false; unparseable text
                    // leaves the flag false.
                    bool.TryParse(IsLocked.SourceValue.ToString(), out isSourceLocked);
                }

                if (IsLocked.TargetValue != null)
                {
                    bool.TryParse(IsLocked.TargetValue.ToString(), out isTargetLocked);
                }
            }
            
            // A locked pair is judged by a deep comparison of the whole JSON, children and hidden
            // entries included, instead of by the property pairs.
            if (isSourceLocked || isTargetLocked)
            {
                m_state = JToken.DeepEquals(m_sourceToken, m_targetToken)
                    ? SetupComparisonState.NoDifferences
                    : SetupComparisonState.Differences;

                return;
            }

            // Otherwise every check must pass: hash equal or absent, every visible property equal,
            // every child equal and the same manufacturer status. Example: objects differing only
            // in Name, with an equal or absent hash, give NoDifferences, since Name is kept out of
            // Properties.
            m_state = (Hash == null || Hash.State == SetupComparisonState.NoDifferences) &&
                      !Properties.Any(p => p.State != SetupComparisonState.NoDifferences) &&
                      !Children.Any(c => c.State != SetupComparisonState.NoDifferences) &&
                      SourceManufacturerStatus == TargetManufacturerStatus
                ? SetupComparisonState.NoDifferences
                : SetupComparisonState.Differences;
        }

        /// <summary>
        /// Mirrors the subtree so source becomes target: properties and children swap first, then
        /// the hidden pairs, which are not in Properties and need their own calls, then tokens,
        /// parent flags and one-sided states.
        /// </summary>
        public virtual void Swap()
        {
            foreach (var p in Properties)
            {
                p.Swap();
            }

            foreach (var c in Children)
            {
                c.Swap();
            }

            Swap(Name, s_nameChanged);
            Swap(CanMerge, s_canMergeChanged);
            Swap(Hash, s_hashChanged);
            Swap(IsLocked, s_isLockedChanged);
            Swap(ManufacturerStatus, s_manufacturerStatusChanged);
            Swap(Uri, s_uriChanged);
            Swap(CanAddChildren, s_canAddChildrenChanged);

            var sourceToken = m_sourceToken;
            var targetToken = m_targetToken;
            m_sourceToken = targetToken;
            m_targetToken = sourceToken;

            var sourceParentCanAddChildren = SourceParentCanAddChildren;
            var targetParentCanAddChildren = TargetParentCanAddChildren;
            SourceParentCanAddChildren = targetParentCanAddChildren;
            TargetParentCanAddChildren = sourceParentCanAddChildren;

            // Differences and NoDifferences are symmetric and stay as they are.
            if (State == SetupComparisonState.OnlyExistsInTarget)
            {
                State = SetupComparisonState.OnlyExistsInSource;
            }
            else if (State == SetupComparisonState.OnlyExistsInSource)
            {
                State = SetupComparisonState.OnlyExistsInTarget;
            }

            // Eligibility depends on the swapped state and values, so it is recomputed; children
            // are rehooked so their parent flags are refilled from the swapped CanAddChildren, and
            // unhooking first keeps each handler attached only once.
            DeterminePairCanBeMerged();
            UnhookChildren();
            HookupChildren();

            // These are computed properties with no stored value, so they are announced explicitly
            // after the swap.
            OnPropertyChanged(s_canNavigateToSourceChanged);
            OnPropertyChanged(s_canNavigateToTargetChanged);
            OnPropertyChanged(s_displaySourceMessageChanged);
            OnPropertyChanged(s_displayTargetMessageChanged);
            OnPropertyChanged(s_sourceManufacturerStatusChanged);
            OnPropertyChanged(s_targetManufacturerStatusChanged);
            OnPropertyChanged(nameof(PairCanBeMerged));
            OnPropertyChanged(nameof(DisplayMergeSelector));
            OnPropertyChanged(nameof(DisplayMergeSelectChildren));
            OnPropertyChanged(nameof(ChildrenAreAllSelectedForMerge));
        }

        /// <summary>
        /// Absent pairs are skipped and raise no notification.
        /// </summary>
        private void Swap(IPropertyPairViewModel viewModel, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (viewModel != null)
            {
                viewModel.Swap();
                OnPropertyChanged(propertyChangedEventArgs);
            }
        }

        private ManufacturerStatus GetManufacturerStatus(bool isSource)
        {
            // A missing property or value counts as None. Enum.Parse throws if the text is
            // neither a member name nor a number.
            var manufacturerStatus = DordaVio.Toolset.Setups.ManufacturerStatus.None;

            if (ManufacturerStatus != null)
            {
                var value = isSource ? ManufacturerStatus.SourceValue : ManufacturerStatus.TargetValue;

                if (value != null)
                {
                    manufacturerStatus =
                        (ManufacturerStatus) Enum.Parse(typeof(ManufacturerStatus), value.ToString());
                }
            }

            return manufacturerStatus;
        }

        private void DeterminePairCanBeMerged()
        {
            // Rule: the state must differ, a CanMerge pair must exist, each side that has a value
            // must be true, and at least one side must have one. Examples: true and null gives
            // true, true and false gives false, null and null gives false.
            m_pairCanBeMerged =
                State != SetupComparisonState.NoDifferences &&
                CanMerge != null &&
                (CanMerge.SourceValue == null || (bool) CanMerge.SourceValue) &&
                (CanMerge.TargetValue == null || (bool) CanMerge.TargetValue) &&
                (CanMerge.SourceValue != null || CanMerge.TargetValue != null);

            if (m_pairCanBeMerged)
            {
                // The version merge rules can only veto here, never grant.
                m_pairCanBeMerged = m_setupComparisonViewModel.VersionMergeRulesEnforcer.CanMerge(this);
            }

            if (!m_pairCanBeMerged)
            {
                // Clearing selection on an ineligible pair also re-enables its children's
                // selectors through the setter.
                IsSelectedForMerge = false;
            }
        }

        private void HookupChildren()
        {
            foreach (var child in Children)
            {
                // Children of a mergeable one-sided pair get their selectors turned off; a
                // NoDifferences pair never reaches this with eligibility true.
                if (m_pairCanBeMerged && State != SetupComparisonState.Differences)
                {
                    child.EnableMergeSelector = false;
                }

                child.IsSelectedForMergeChanged += child_IsSelectedForMergeChanged;
                child.ChildrenAreAllSelectedForMergeChanged += child_ChildrenAreAllSelectedForMergeChanged;

                if (CanAddChildren != null)
                {
                    // A missing value on a side counts as false; without a CanAddChildren pair the
                    // children's flags are left unchanged.
                    child.SourceParentCanAddChildren = CanAddChildren.SourceValue != null
                                                       && (bool) CanAddChildren.SourceValue;

                    child.TargetParentCanAddChildren = CanAddChildren.TargetValue != null
                                                       && (bool) CanAddChildren.TargetValue;
                }
            }
        }

        private void UnhookChildren()
        {
            foreach (var child in Children)
            {
                child.IsSelectedForMergeChanged -= child_IsSelectedForMergeChanged;
                child.ChildrenAreAllSelectedForMergeChanged -= child_ChildrenAreAllSelectedForMergeChanged;
            }
        }

        /// <summary>
        /// These three depend on merge mode but store nothing, so they are refreshed here.
        /// </summary>
        private void m_setupComparisonViewModel_IsInMergeModeChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayMergeSelector)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayMergeSelectChildren)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ChildrenAreAllSelectedForMerge)));
        }

        private void child_IsSelectedForMergeChanged(object sender, EventArgs e)
        {
            // Both child handlers re-raise the aggregate event from this node, so the notification
            // climbs to the root.
            ChildrenAreAllSelectedForMergeChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ChildrenAreAllSelectedForMerge)));
        }

        private void child_ChildrenAreAllSelectedForMergeChanged(object sender, EventArgs e)
        {
            ChildrenAreAllSelectedForMergeChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ChildrenAreAllSelectedForMerge)));
        }
    }
}
