/*
 * Base view model for one resource tracker row, wrapping a setup element. It computes the
 * element's editing node, navigate visibility and description on first read and caches them.
 * Nothing here resets these caches, so later changes to the element or its node are not reflected.
 */
using System.Windows;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ResourceTrackerEntryViewModel : DisposableNotifyPropertyChangedBase
    {
        public SetupElement SetupElement { get; private set; }

        public Visibility NavigateVisibility
        {
            get
            {
                if (!m_navigateVisibility.HasValue)
                {
                    // Hidden rather than Collapsed keeps the navigate button's layout space when
                    // the node is hidden. Every other node visibility shows the button.
                    m_navigateVisibility = Node.Visibility == SetupNodeVisibility.Hidden ? Visibility.Hidden : Visibility.Visible;
                }

                return m_navigateVisibility.Value;
            }
        }

        public SetupNode Node
        {
            get
            {
                if (m_node == null)
                {
                    m_node = SetupElement.FindEditingSetupNode();
                }

                return m_node;
            }
        }

        public string Description
        {
            get
            {
                if (m_description == null)
                {
                    // Elements that are not resources get the fixed system description.
                    var resource = SetupElement as Resource;
                    if (resource != null)
                    {
                        m_description = resource.GetDisplayDescription();
                    }
                    else
                    {
                        m_description = SetupResources.ResourceTracker_SystemDescription;
                    }
                }

                return m_description;
            }
        }

        protected ResourceTrackerEntryViewModel(SetupElement setupElement)
        {
            SetupElement = setupElement;
        }

        /// <summary>
        /// This class holds no subscriptions, so there is nothing to release. Subclasses override
        /// this to unhook their own handlers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }

        private SetupNode m_node;
        private Visibility? m_navigateVisibility;
        private string m_description;
    }
}
