/*
 * Tracker row for a setup element that consumes a resource, adding a display name read by
 * reflection through the supplied property and a hidden-resource flag. Name is computed lazily and
 * cached. The cache is cleared when the element raises PropertyChanged for "Name", so the
 * constructor's subscription must be removed in Dispose.
 */
using System.Reflection;
using System.Windows;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ResourceTrackerConsumerViewModel : ResourceTrackerEntryViewModel
    {
        private readonly PropertyInfo m_nameProperty;
        private string m_name;
        private readonly bool m_isHiddenResource;

        internal ResourceTrackerConsumerViewModel(SetupElement consumer, PropertyInfo nameProperty, bool isHiddenResource) : base(consumer)
        {
            // The element's event keeps a reference to this view model until Dispose unhooks the
            // handler.
            SetupElement.PropertyChanged += SetupElement_PropertyChanged;

            m_nameProperty = nameProperty;
            m_isHiddenResource = isHiddenResource;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SetupElement.PropertyChanged -= SetupElement_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        // Used to hide the navigate button for non-resource consumers (e.g. { System }).
        public Visibility VisibleIfIsResource
        {
            get
            {
                return SetupElement is Resource ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string Name
        {
            get
            {
                if (m_name == null)
                {
                    // If the editing node is Hidden, the name property is not read, and the fixed
                    // system name is used instead.
                    if (NavigateVisibility == Visibility.Visible)
                    {
                        // A string is used as is. A ResourceKey contributes its Name. Any other
                        // value falls back to ToString.
                        var resourceKey = m_nameProperty.GetValue(SetupElement);

                        if (resourceKey is string)
                        {
                            m_name = (string)resourceKey;
                        }
                        else if (resourceKey is Setups.ResourceKey)
                        {
                            m_name = ((Setups.ResourceKey)resourceKey).Name;
                        }
                        else
                        {
                            m_name = resourceKey.ToString();
                        }
                    }
                    else
                    {
                        m_name = SetupResources.ResourceTracker_SystemName;
                    }
                }

                return m_name;
            }
        }

        public bool IsHiddenResource
        {
            get
            {
                return m_isHiddenResource;
            }
        }

        private void SetupElement_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                // Clearing the cache first makes listeners that react to the notification read a
                // freshly computed name.
                m_name = null;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Name"));
            }
        }
    }
}
