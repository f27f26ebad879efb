/*
 * Wraps one SetupNode for the home list and exposes its display name, an app-bar icon brush taken
 * from the navigation service, a navigate command and IsCurrentElementWithin. That flag is
 * computed in the constructor and computed again each time the service raises
 * CurrentElementChanged, by comparing the service's current element with the node.
 */
using System.Windows.Media;

namespace DordaVio.Toolset.Setups.ViewModels.Home
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.ViewModels;
    using ViewModels;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SetupNodeSummaryViewModel : NotifyPropertyChangedBase
    {
        #region Constructors

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public SetupNodeSummaryViewModel(SetupNode node, INavigationService service)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            if (service == null)
                throw new ArgumentNullException(nameof(service));

            Node = node;
            m_navigationService = service;

            NavigateToElement = new RequiredParameterCommand<SetupElement>(OnNavigateToElement);
            // Subscribing keeps the flag in step with later navigation.
            service.CurrentElementChanged += service_CurrentElementChanging;
            // The first evaluation sets the flag correctly before any navigation event arrives.
            UpdateIsCurrentElementWithin();
        }

        #endregion

        /// <summary>
        /// The root folder shows a resource string instead of its own name.
        /// </summary>
        public String Name { get { return (Node is RootFolder) ? HomeResources.RootFolderNodeName : Node.Name; } }

        public DrawingBrush AppBarIconBrush { get { return m_navigationService.GetAppBarIconBrush(Node.GetType()); } }

        #region IsCurrentElementWithin

        private static readonly PropertyChangedEventArgs s_isCurrentElementWithinChanged = new PropertyChangedEventArgs(nameof(SetupNodeSummaryViewModel.IsCurrentElementWithin));

        public Boolean IsCurrentElementWithin
        {
            get { return m_isCurrentElementWithin; }
            private set { Set(s_isCurrentElementWithinChanged, ref m_isCurrentElementWithin, value); }
        }

        public SetupNode Node { get; private set; }

        private void service_CurrentElementChanging(Object sender, EventArgs e)
        {
            UpdateIsCurrentElementWithin();
        }

        private void UpdateIsCurrentElementWithin()
        {
            SetupElement currentElement = m_navigationService.CurrentElement;
            if (currentElement != null)
            {
                // The root folder counts only when it is itself the current element; other nodes
                // also count when the current element is a descendant, so a channel inside a
                // folder marks that folder.
                if (Node is RootFolder)
                {
                    IsCurrentElementWithin = currentElement.Equals(Node);
                }
                else
                {
                    IsCurrentElementWithin = currentElement.Equals(Node) || currentElement.IsDescendentOf(Node);
                }
            }
            else
                IsCurrentElementWithin = false;
        }
        #endregion

        #region Favorites Divider

        /// <summary>
        /// Plain settable flag; nothing here sets or reads it.
        /// </summary>
        public Boolean IsFavoritesDivider { get; set; }

        #endregion

        private Boolean m_isCurrentElementWithin;
        private readonly INavigationService m_navigationService;

        public IParameterCommand<SetupElement> NavigateToElement { get; private set; }
        private void OnNavigateToElement(SetupElement element)
        {
            m_navigationService.NavigateTo(element);
        }
    }
}
