/*
 * Maintains which setup element is selected, which root view model owns it and which view model is
 * shown, and records these moves in a navigation journal. The public NavigateTo and ShowViewModel
 * overloads check their arguments and funnel into the private NavigateToElementAndShowViewModel
 * overloads, which change the current element, rebuild the root view model through
 * UpdateRootViewModel and then set CurrentViewModel and CurrentState. UpdateRootViewModel walks
 * the element's ancestors against the registrations gathered in the constructor, or builds a
 * NavigationErrorRootViewModel when nothing fits. NavigateToJournalPosition replays stored entries
 * without adding new ones. The root element's UsageChanged event moves navigation to an in-use
 * ancestor when the root element stops being used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;
using Severity = DordaVio.Diagnostics.Severity;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Holds the current element, root view model and sub view model as shared state that every
    /// navigation path updates in the same order: element first, then root view model, then shown
    /// view model and state.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Just suppressing it for now.")]
    public class NavigationService : INavigationService, ISetupNavigator, IDisposable
    {
        /// <summary>
        /// The root view model chosen for the current element; it produces the view models shown
        /// for sub-elements and states, and it is disposed when replaced.
        /// </summary>
        private IRootViewModel m_currentRootViewModel;
        /// <summary>
        /// The view model on display, which may be a sub view model of the root view model or, at
        /// start-up, a navigation error root view model.
        /// </summary>
        private object m_currentViewModel;
        private SetupElement m_currentElement;
        /// <summary>
        /// The element whose UsageChanged event is watched; UpdateRootViewModel sets it to the
        /// registered element or to the matching setup node, or clears it.
        /// </summary>
        private SetupElement m_rootElement;
        private DordaVio.Toolset.Setups.Setup m_setup;
        /// <summary>
        /// Keyed by the exact model type from each registration, so an element type only matches
        /// here if its runtime type is that exact key, not a subclass of it.
        /// </summary>
        private readonly Dictionary<Type, RegisterRootViewModelAttribute> m_rootViewModelAttributes = new Dictionary<Type, RegisterRootViewModelAttribute>();

        /// <summary>
        /// Back and forward history; entries are pushed as navigation happens and read back by
        /// NavigateToJournalPosition.
        /// </summary>
        private readonly JournalEntryCollection m_journal = new JournalEntryCollection();

        /// <summary>
        /// Source name passed to Log.Add for every navigation failure.
        /// </summary>
        private const string s_source = "NavigationService";

        internal NavigationService(DordaVio.Toolset.Setups.Setup setup, Func<Type, IEnumerable<AssemblyCustomAttributeInfo>> assemblyAttributesGetter)
        {
            if (setup == null)
            {
                throw new ArgumentNullException(nameof(setup));
            }

            this.m_setup = setup;

            // Dictionary.Add throws if two registrations name the same model type, so every model
            // type may be registered only once.
            foreach (var attributeInfo in assemblyAttributesGetter(typeof(RegisterRootViewModelAttribute)))
            {
                var attribute = (RegisterRootViewModelAttribute)attributeInfo.Attribute;
                this.m_rootViewModelAttributes.Add(attribute.ModelType, attribute);
            }

            // The field is set directly, so no CurrentViewModelChanged event fires during
            // construction; creating the error also writes a NothingSelected entry to the log.
            this.m_currentViewModel = CreateNavigationError(NavigationError.NothingSelected, null);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing the element first rebuilds the root view model as a NothingSelected error,
        /// which disposes the previous root view model; clearing CurrentViewModel then disposes a
        /// shown sub view model.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Goes through the setter, so CurrentElementChanged is raised if an element was
                // selected.
                this.CurrentElement = null;
                this.CurrentViewModel = null;
                // Cleared only after the element, because UpdateRootViewModel reads m_setup
                // whenever the current element is in use.
                this.m_setup = null;
            }
        }

        public SetupElement CurrentElement
        {
            get
            {
                return this.m_currentElement;
            }

            // A reference-equal value is ignored. Otherwise the root view model is chosen from the
            // registrations alone, without an explicit type, and it is rebuilt before the change
            // event fires, so handlers already see the new root view model.
            private set
            {
                if (!ReferenceEquals(this.m_currentElement, value))
                {
                    this.m_currentElement = value;
                    this.UpdateRootViewModel(null);
                    this.OnCurrentElementChanged(EventArgs.Empty);
                }
            }
        }

        private SetupElement RootElement
        {
            get
            {
                return this.m_rootElement;
            }

            // Moves the UsageChanged subscription from the old element to the new one, so at most
            // one element is watched; assigning the same element unsubscribes and resubscribes it,
            // which leaves a single handler.
            set
            {
                if (this.m_rootElement != null)
                {
                    this.m_rootElement.UsageChanged -= this.RootElement_UsageChanged;
                }

                this.m_rootElement = value;

                if (this.m_rootElement != null)
                {
                    this.m_rootElement.UsageChanged += this.RootElement_UsageChanged;
                }
            }
        }

        /// <summary>
        /// Chooses CurrentRootViewModel for m_currentElement. An explicit rootViewModelType is used
        /// when no protected element blocks the way. Otherwise the first ancestor with a
        /// registration whose setup node is visible is used. Otherwise a navigation error is built:
        /// NothingSelected, ElementNotInUse, Protected, NoViewModelsRegistered or
        /// AncestorNodeIsHidden. An existing root view model of the wanted type is kept rather than
        /// rebuilt.
        /// </summary>
        private void UpdateRootViewModel(Type rootViewModelType)
        {
            if (this.m_currentElement != null)
            {
                if (this.m_currentElement.InUse)
                {
                    // Called with true, and the loop below checks the elements in the order this
                    // returns, stopping at the first one that decides the result.
                    var ancestors = this.m_currentElement.GetAncestors(true);

                    RegisterRootViewModelAttribute foundRootViewModelAttribute = null;
                    // Becomes true only when the setup node tied to the match is visible; a
                    // registration with a hidden node alone leads to AncestorNodeIsHidden.
                    bool correspondingNodeVisible = false;
                    bool protectedElementFound = false;

                    // A setup that already reports itself locked skips the protection-code check
                    // below.
                    var isLocked = this.m_setup.IsLocked;
                    if (!isLocked)
                    {
                        var protectionCodeSetupFile =
                            this.m_setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
                        // A missing resource or a resource with no code stream leaves isLocked
                        // false.
                        MemoryStream stream = protectionCodeSetupFile?.Code;
                        if (stream != null)
                        {
                            // The resource is locked when root view models are being iterated over if the
                            // setup has no protection code but the code stored is corrupt.
                            isLocked = !this.m_setup.HasProtectionCode &&
                                       this.m_setup.GetNameFromProtectionCode(stream.ToArray()) == null;
                        }
                    }

                    foreach (var element in ancestors)
                    {
                        // Protected resources block navigation only while the setup counts as
                        // locked; an unlocked setup ignores IsProtected entirely.
                        if (isLocked)
                        {
                            // If the setup is locked and an element within it is protected, we cannot navigate to it.
                            protectedElementFound = (element as Resource)?.IsProtected == true;

                            if (protectedElementFound)
                            {
                                break;
                            }
                        }

                        // Is there a root view model registered for this type?
                        if (this.m_rootViewModelAttributes.TryGetValue(element.GetType(), out foundRootViewModelAttribute))
                        {
                            // Visibility is taken from the first SetupNode in the ancestor list,
                            // not from the registered element; First throws
                            // InvalidOperationException if the list holds no SetupNode at all.
                            correspondingNodeVisible = IsNodeVisible((SetupNode)ancestors.First(x => x is SetupNode));
                            // The registered element becomes the watched root, even when its node
                            // turns out to be hidden.
                            this.RootElement = element;
                            break;
                        }
                        else
                        {
                            bool itemFound = false;

                            // Iterate over any editing node attributes which exist on the current class, if the node or a derived node type matches one found in the above dictionary then use it for the root view model.
                            foreach (EditingNodeAttribute editingNodeAttribute in element.GetType().GetCustomAttributes(typeof(EditingNodeAttribute), true).Cast<EditingNodeAttribute>())
                            {
                                // Each EditingNodeAttribute, inherited ones included, is tried in
                                // turn, and the first whose node type is registered and has a
                                // visible node wins.
                                if (this.m_rootViewModelAttributes.TryGetValue(editingNodeAttribute.NodeType, out foundRootViewModelAttribute))
                                {
                                    SetupNode correspondingSetupNode;

                                    // An abstract node type can have no instances of its own, so
                                    // the first setup node of a derived type stands in for it; a
                                    // concrete type must match exactly.
                                    if (editingNodeAttribute.NodeType.IsAbstract)
                                    {
                                        correspondingSetupNode = element.Setup.SetupNodes.FirstOrDefault(setupNode => setupNode.GetType().IsSubclassOf(editingNodeAttribute.NodeType));
                                    }
                                    else
                                    {
                                        correspondingSetupNode = element.Setup.SetupNodes.FirstOrDefault(setupNode => editingNodeAttribute.NodeType == setupNode.GetType());
                                    }

                                    // IsNodeVisible returns false for a null node, so a registered
                                    // node type with no instance in the setup is skipped like a
                                    // hidden one.
                                    if (IsNodeVisible(correspondingSetupNode))
                                    {
                                        correspondingNodeVisible = true;
                                        this.RootElement = correspondingSetupNode;
                                        itemFound = true;
                                        break;
                                    }
                                }
                            }

                            // Only break out if a setup node was found to display.
                            if (itemFound)
                            {
                                break;
                            }
                            else
                            {
                                // This element is not navigable, if it is something other than a setup node skip over it.
                                if (element is SetupNode)
                                {
                                    // If no corresponding node is created and this element is not a setup node itself this will
                                    // break and ensure that the navigation fails, rather than backtracking to a parent node.
                                    this.RootElement = null;
                                    // A setup node with no usable registration ends the search, so
                                    // the result becomes NoViewModelsRegistered unless a protected
                                    // element was found first.
                                    break;
                                }

                                // TryGetValue above may have matched a registration whose node was
                                // hidden; clearing it stops that stale attribute from being used
                                // for a later ancestor.
                                foundRootViewModelAttribute = null;
                            }
                        }
                    }

                    // An explicit type bypasses the visibility check but not the protection check.
                    // For example, NavigateTo(element, typeof(X)) on a hidden node still builds X,
                    // but a protected resource in a locked setup yields the Protected error.
                    if (!protectedElementFound && rootViewModelType != null)
                    {
                        // Keeping an existing instance of the same type means it keeps the element
                        // it was constructed with; later calls pass the new element to it through
                        // GetViewModelForSubElement.
                        if (this.CurrentRootViewModel == null || rootViewModelType != this.CurrentRootViewModel.GetType())
                        {
                            // Activator.CreateInstance needs a public constructor taking this
                            // service and the element, in that order, or it throws.
                            this.CurrentRootViewModel = (IRootViewModel)Activator.CreateInstance(rootViewModelType, this, this.CurrentElement);
                        }
                    }
                    else if (!protectedElementFound && foundRootViewModelAttribute != null && correspondingNodeVisible)
                    {
                        if (this.CurrentRootViewModel == null || foundRootViewModelAttribute.RootViewModelType != this.CurrentRootViewModel.GetType())
                        {
                            this.CurrentRootViewModel = foundRootViewModelAttribute.CreateInstance(this, this.CurrentElement);
                        }
                    }
                    else
                    {
                        // Protected wins over the other two. When no error applies, a cleared or
                        // never-set RootElement gives NoViewModelsRegistered, and any remaining
                        // RootElement gives AncestorNodeIsHidden.
                        var error =    protectedElementFound
                                            ? NavigationError.Protected
                                            : this.RootElement == null ? NavigationError.NoViewModelsRegistered : NavigationError.AncestorNodeIsHidden;
                        this.CurrentRootViewModel = CreateNavigationError(error, this.m_currentElement);
                    }
                }
                else
                {
                    this.CurrentRootViewModel = CreateNavigationError(NavigationError.ElementNotInUse, this.m_currentElement);
                }
            }
            else
            {
                this.CurrentRootViewModel = CreateNavigationError(NavigationError.NothingSelected, this.m_currentElement);
            }
        }

        private static bool IsNodeVisible(SetupNode node)
        {
            var correspondingNodeVisible = false;

            if (node != null)
            {
                switch (node.Visibility)
                {
                    // Only Hidden counts as not visible; ReadOnly and Locked are visible, and a
                    // null node is not visible. Any other value throws rather than defaulting.
                    case SetupNodeVisibility.Hidden:
                        correspondingNodeVisible = false;
                        break;
                    case SetupNodeVisibility.Editable:
                    case SetupNodeVisibility.ReadOnly:
                    case SetupNodeVisibility.Locked:
                        correspondingNodeVisible = true;
                        break;
                    default:
                        throw new UnexpectedEnumValueException("Visibility", (int) node.Visibility, typeof(SetupNodeVisibility));
                }
            }

            return correspondingNodeVisible;
        }

        /// <inheritdoc />
        public event EventHandler CurrentElementChanged;

        public IRootViewModel CurrentRootViewModel
        {
            get
            {
                return this.m_currentRootViewModel;
            }

            // The replaced root view model is disposed before the new one is stored; no change
            // event is raised for this property.
            private set
            {
                if (!ReferenceEquals(this.m_currentRootViewModel, value))
                {
                    var disposable = this.m_currentRootViewModel as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }

                    this.m_currentRootViewModel = value;
                }
            }
        }

        public object CurrentViewModel
        {
            get
            {
                return this.m_currentViewModel;
            }

            private set
            {
                // Uses reference comparison because the type is object, so assigning the same
                // instance is ignored.
                if (this.m_currentViewModel != value)
                {
                    IDisposable toDispose = null;

                    // Root view models are left alone here because the CurrentRootViewModel setter
                    // owns their disposal; this avoids disposing one that is still in use.
                    if (!(this.m_currentViewModel is IRootViewModel))
                    {
                        toDispose = this.m_currentViewModel as IDisposable;
                    }

                    this.m_currentViewModel = value;
                    this.OnCurrentViewModelChanged(EventArgs.Empty);

                    // Disposal happens after the change event, so handlers can still detach from
                    // the old view model while it is alive.
                    if (toDispose != null)
                    {
                        toDispose.Dispose();
                    }
                }
            }
        }

        /// <inheritdoc />
        public event EventHandler CurrentViewModelChanged;

        /// <summary>
        /// Holds the state of the shown view model; journal entries store it so that
        /// GetViewModelForState can rebuild the same view later.
        /// </summary>
        public object CurrentState
        {
            get;
            set;
        }

        public void NavigateTo(JournalEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            // IndexOf alone would give -1 for an unknown entry and clear navigation, so an unknown
            // entry is rejected here instead.
            if (!this.Journal.Contains(entry))
            {
                throw new ArgumentException("The entry is not contained in the journal.", nameof(entry));
            }

            this.NavigateToJournalPosition(this.Journal.IndexOf(entry));
        }

        /// <summary>
        /// Replays a journal entry without pushing a new one, so Back and Forward move through
        /// history without truncating it.
        /// </summary>
        public void NavigateToJournalPosition(int position)
        {
            // The collection receives the position first, and everything below reads the current
            // item back from it.
            this.m_journal.CurrentPosition = position;

            if (this.Journal.CurrentPosition < 0)
            {
                // The navigation has not been initialized, do not attempt to navigate.
                this.CurrentElement = null;
                // The previous sub view model is disposed by the setter unless it was a root view
                // model.
                this.CurrentViewModel = null;
                this.CurrentState = null;
                return;
            }

            // Only these two entry kinds are understood; any other kind reaches the exception at
            // the end.
            var withinJournalEntry = this.Journal.CurrentItem as JournalEntryForNavigationWithinRootViewModel;
            var betweenJournalEntry = this.Journal.CurrentItem as JournalEntryForNavigationBetweenRootViewModels;

            if (withinJournalEntry != null)
            {
                var state = withinJournalEntry.State;
                // The entry keeps the root view model it was recorded with; a null Target or a
                // different instance falls through to resolving the URI again.
                var rootViewModel = withinJournalEntry.RootViewModel.Target as IRootViewModel;
                if (this.m_currentRootViewModel != null && this.m_currentRootViewModel.Equals(rootViewModel))
                {
                    // We need to stay in the same current root view model, so just
                    // ask the root view model to show the view model for the state.
                    this.CurrentViewModel = this.CurrentRootViewModel.GetViewModelForState(state);
                    this.CurrentState = state;
                    return;
                }

                // ResolveUri may return null when the recorded element no longer exists.
                var element = this.m_setup.ResolveUri(withinJournalEntry.Uri);
                // Goes through the setter, which picks the root view model from the registrations
                // alone and raises CurrentElementChanged.
                this.CurrentElement = element;
                if (element != null)
                {
                    // We need to create a new root view model before showing the view model for the state.
                    if (this.CurrentElement.Uri == withinJournalEntry.Uri)
                    {
                        // The state can only be restored when the resolved element has the very
                        // URI that was recorded; otherwise the root view model's default view is
                        // shown with no state.
                        this.CurrentViewModel = this.CurrentRootViewModel.GetViewModelForState(state);
                        this.CurrentState = state;
                        return;
                    }

                    this.CurrentViewModel = this.CurrentRootViewModel.GetViewModelForState(null);
                    this.CurrentState = null;
                    return;
                }

                // CurrentElement has already been cleared, which produced a NothingSelected error
                // root view model.
                this.CurrentViewModel = null;
                this.CurrentState = null;
                return;
            }

            if (betweenJournalEntry != null)
            {
                var element = this.m_setup.ResolveUri(betweenJournalEntry.Uri);
                if (element != null)
                {
                    // Passing false avoids pushing a duplicate entry for the element being
                    // revisited.
                    this.NavigateToElementAndShowViewModel(element, null, false, null);
                    return;
                }
                
                // The element named by the URI cannot be resolved, so the error view is shown
                // without recording anything.
                this.NavigateToErrorViewModel(betweenJournalEntry.Uri, false);
                return;
            }

            throw new NotImplementedException("The type of the entry not is not understood.");
        }

        public IJournalEntryCollection Journal
        {
            get
            {
                return this.m_journal;
            }
        }

        public void ResetJournal()
        {
            // Only moves the position to the first entry; no entries are removed and nothing is
            // navigated.
            this.m_journal.CurrentPosition = 0;
        }

        public DrawingBrush GetAppBarIconBrush(Type setupNodeType)
        {
            // The brush comes from the shared SetupNodeIconCache, keyed by the node type.
            return SetupNodeIconCache.GetIconBrush(setupNodeType);
        }

        private void OnCurrentElementChanged(EventArgs args)
        {
            if (this.CurrentElementChanged != null)
            {
                this.CurrentElementChanged(this, args);
            }
        }

        private void OnCurrentViewModelChanged(EventArgs args)
        {
            if (this.CurrentViewModelChanged != null)
            {
                this.CurrentViewModelChanged(this, args);
            }
        }

        public void NavigateTo(SetupElement setupElement)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            // Null for rootViewModelType means the root view model is chosen from the
            // registrations; true records a between-root-view-models journal entry.
            this.NavigateToElementAndShowViewModel(setupElement, null, true, null);
        }

        public void NavigateTo(SetupElement setupElement, Type rootViewModelType)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            // A null type is allowed and means the registrations decide, while any non-null type
            // must implement IRootViewModel.
            if (rootViewModelType != null && !typeof(IRootViewModel).IsAssignableFrom(rootViewModelType))
            {
                throw new ArgumentException("Type must be derived from IRootViewModel", nameof(rootViewModelType));
            }

            this.NavigateToElementAndShowViewModel(setupElement, rootViewModelType, true, null);
        }

        /// <summary>
        /// Shows a sub view model inside the current root view model and records a
        /// within-root-view-model entry.
        /// </summary>
        public void ShowViewModel(object subViewModel, object state, string labelForHistoryEntry)
        {
            if (subViewModel == null)
            {
                throw new ArgumentNullException(nameof(subViewModel));
            }

            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (string.IsNullOrEmpty(labelForHistoryEntry))
            {
                throw new ArgumentNullException(nameof(labelForHistoryEntry));
            }

            // An element must already be selected, because its Uri is dereferenced here. Pushing
            // drops any forward history first. The entry stores the current root view model so
            // that going back can reuse it rather than rebuild it.
            this.m_journal.RemoveForwardJournalEntriesAndPushNew(
                new JournalEntryForNavigationWithinRootViewModel(labelForHistoryEntry, this.m_currentElement.Uri, state, this.CurrentRootViewModel));

            this.CurrentViewModel = subViewModel;
            this.CurrentState = state;
        }

        public void NavigateTo(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }

            // A URI that cannot be resolved is not an error for the caller; it leads to the error
            // view instead.
            var element = this.m_setup.ResolveUri(uri);
            
            if (element != null)
            {
                this.NavigateTo(element);
                return;
            }

            // Records the unresolved URI, so returning to this entry later retries ResolveUri.
            this.NavigateToErrorViewModel(uri, true);
        }

        /// <summary>
        /// Like the public overload, but a non-null state makes the root view model build the view
        /// for that state instead of its default sub-element view.
        /// </summary>
        internal void NavigateTo(SetupElement setupElement, Type rootViewModelType, object state)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            if (rootViewModelType != null && !typeof(IRootViewModel).IsAssignableFrom(rootViewModelType))
            {
                throw new ArgumentException("Type must be derived from IRootViewModel", nameof(rootViewModelType));
            }

            this.NavigateToElementAndShowViewModel(setupElement, rootViewModelType, true, state);
        }

        public void NavigateToAndShowViewModel(SetupElement setupElement, Type rootViewModelType, object subViewModel, object state, string labelForHistoryEntry)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            if (rootViewModelType != null && !typeof(IRootViewModel).IsAssignableFrom(rootViewModelType))
            {
                throw new ArgumentException("Type must be derived from IRootViewModel", nameof(rootViewModelType));
            }

            if (subViewModel == null)
            {
                throw new ArgumentNullException(nameof(subViewModel));
            }

            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (string.IsNullOrEmpty(labelForHistoryEntry))
            {
                throw new ArgumentNullException(nameof(labelForHistoryEntry));
            }
            
            // Goes to the overload that stores the given sub view model directly rather than
            // asking the root view model for one.
            this.NavigateToElementAndShowViewModel(setupElement, rootViewModelType, subViewModel, state, labelForHistoryEntry);
        }

        public void NavigateToAndShowViewModel(SetupElement setupElement, object subViewModel, object state, string labelForHistoryEntry)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            if (subViewModel == null)
            {
                throw new ArgumentNullException(nameof(subViewModel));
            }

            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (string.IsNullOrEmpty(labelForHistoryEntry))
            {
                throw new ArgumentNullException(nameof(labelForHistoryEntry));
            }
            
            this.NavigateToElementAndShowViewModel(setupElement, null, subViewModel, state, labelForHistoryEntry);
        }

        /// <summary>
        /// When the watched root element stops being used, navigation moves to the first ancestor
        /// that is still in use.
        /// </summary>
        private void RootElement_UsageChanged(object sender, EventArgs e)
        {
            if (!this.RootElement.InUse)
            {
                var navigated = false;
                // Called with false, in contrast to UpdateRootViewModel's call with true; the
                // first in-use element found wins.
                foreach (var element in this.RootElement.GetAncestors(false))
                {
                    if (element.InUse)
                    {
                        this.NavigateToElementAndShowViewModel(element, null, true, null);
                        navigated = true;
                        break;
                    }
                }

                if (!navigated)
                {
                    // No ancestor is in use, so the selection is cleared; no journal entry is
                    // pushed because CurrentElement is then null.
                    this.NavigateToElementAndShowViewModel(null, null, true, null);
                }
            }
        }

        /// <summary>
        /// Shared path for element navigation. It updates the element and root view model only when
        /// the element changes, then asks the root view model for the view model and breadcrumb
        /// label of the element. It optionally records the move and finally shows either that view
        /// model or the one for the given state.
        /// </summary>
        private void NavigateToElementAndShowViewModel(SetupElement setupElement, Type rootViewModelType, bool makeRecordOfNavigation, object state)
        {
            if (!ReferenceEquals(this.m_currentElement, setupElement))
            {
                // The field is set directly so that the explicit rootViewModelType reaches
                // UpdateRootViewModel. Unlike the CurrentElement setter, CurrentElementChanged
                // fires before the root view model is rebuilt, so handlers still see the previous
                // root view model.
                this.m_currentElement = setupElement;
                this.OnCurrentElementChanged(EventArgs.Empty);
                // Skipped when the element is unchanged, so navigating to the current element with
                // a different rootViewModelType keeps the existing root view model.
                this.UpdateRootViewModel(rootViewModelType);
            }

            string breadcrumbLabel;
            object showViewModel;
            // Always runs, even when state is supplied, because the breadcrumb label comes from
            // here.
            this.CurrentRootViewModel.GetViewModelForSubElement(
                setupElement, out showViewModel, out breadcrumbLabel);

            if (string.IsNullOrEmpty(breadcrumbLabel))
            {
                throw new InvalidOperationException("The root view model returned an empty label.");
            }

            if (showViewModel == null)
            {
                throw new InvalidOperationException("The root view model returned a null view-model.");
            }

            // A null element is never recorded, since an entry needs the element's Uri.
            if (makeRecordOfNavigation && this.CurrentElement != null)
            {
                this.m_journal.RemoveForwardJournalEntriesAndPushNew(
                    new JournalEntryForNavigationBetweenRootViewModels(breadcrumbLabel, this.CurrentElement.Uri));
            }

            // For example, state S gives GetViewModelForState(S), while a null state shows the
            // sub-element view model fetched above.
            this.CurrentViewModel = state != null ? this.CurrentRootViewModel.GetViewModelForState(state) : showViewModel;
            this.CurrentState = state;
        }

        /// <summary>
        /// Used when the caller already has the sub view model. Only a within-root-view-model entry
        /// is pushed, with no separate entry for reaching the element.
        /// </summary>
        private void NavigateToElementAndShowViewModel(SetupElement setupElement, Type rootViewModelType, object subViewModel, object state, string labelForHistoryEntry)
        {
            if (!ReferenceEquals(this.m_currentElement, setupElement))
            {
                this.m_currentElement = setupElement;
                this.OnCurrentElementChanged(EventArgs.Empty);

                // Without an explicit type the root view model is chosen from the registrations,
                // and the resulting one is recorded in the journal entry.
                this.UpdateRootViewModel(rootViewModelType);
            }
            
            // The entry is pushed after UpdateRootViewModel, so it records the root view model
            // that now owns the element.
            this.m_journal.RemoveForwardJournalEntriesAndPushNew(
                new JournalEntryForNavigationWithinRootViewModel(labelForHistoryEntry, this.m_currentElement.Uri, state, this.CurrentRootViewModel));
            
            this.CurrentViewModel = subViewModel;
            this.CurrentState = state;
        }

        /// <summary>
        /// The element field is cleared without raising CurrentElementChanged, so listeners keep
        /// the previously reported element while the NothingSelected error view is shown.
        /// </summary>
        private void NavigateToErrorViewModel(string uri, bool makeRecordOfNavigation)
        {
            this.m_currentElement = null;
            this.UpdateRootViewModel(null);

            string breadcrumbLabel;
            object showViewModel;
            // The error root view model supplies both the view model and the label for the journal
            // entry.
            this.CurrentRootViewModel.GetViewModelForSubElement(this.m_currentElement, out showViewModel, out breadcrumbLabel);

            if (makeRecordOfNavigation)
            {
                // The journal keeps the unresolved URI rather than an element, since there is no
                // element to refer to.
                this.m_journal.RemoveForwardJournalEntriesAndPushNew(new JournalEntryForNavigationBetweenRootViewModels(breadcrumbLabel, uri));
            }
            
            this.CurrentViewModel = showViewModel;
        }

        /// <summary>
        /// Every call writes an Error entry to the log, including the routine NothingSelected cases
        /// at construction and disposal.
        /// </summary>
        private static NavigationErrorRootViewModel CreateNavigationError(NavigationError error, SetupElement target)
        {
            var result = new NavigationErrorRootViewModel(error, target);

            string targetStr;
            string uriStr;

            if (target != null)
            {
                targetStr = target.ToString();
                // The Uri is read only for an element that is in use; otherwise "N/A" is logged.
                uriStr = target.InUse
                    ? target.Uri
                    : "N/A";
            }
            else
            {
                targetStr = "{target was null}";
                uriStr = "N/A";
            }

            Log.Add(Severity.Error, s_source, "Navigation Failed. Target: {0}, URI: {1}, Error: {2}", targetStr, uriStr, error);

            return result;
        }

        /// <summary>
        /// Finds the view for a view model from the DefaultViewAttribute on its exact type;
        /// attributes on base classes are ignored because inherit is false.
        /// </summary>
        public static FrameworkElement GetDefaultView(object viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            // Only the first matching attribute is used when several are present.
            var attribute = viewModel.GetType().GetCustomAttributes(typeof(DefaultViewAttribute), false).OfType<DefaultViewAttribute>().FirstOrDefault();
            
            if (attribute == null)
            {
                // A view model with no registered view gets a placeholder page carrying the
                // no-view-registered message instead of an exception.
                return new DefaultSetupPage(SetupResources.NavigationServiceViewModel_NoViewRegistered);
            }

            return attribute.CreateView();
        }
    }
}
