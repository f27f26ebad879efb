// A stand-in for AvalonDock's layout root and panel (AvalonDock is not served by any registry): only the members the
// project calls. Floating windows are not supported: the list stays empty.
namespace Xceed.Wpf.AvalonDock.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows.Markup;
    using System.Xml.Serialization;

    /// <summary>
    /// A collection of layout elements that keeps each element's parent and reports additions and removals to the
    /// root.
    /// </summary>
    public class LayoutElementCollection<T> : ObservableCollection<T> where T : LayoutElement
    {
        private readonly ILayoutContainer m_owner;

        internal LayoutElementCollection(ILayoutContainer owner)
        {
            m_owner = owner;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    LayoutRoot root = m_owner.Root;
                    item.Parent = null;
                    root?.RaiseElementRemoved(item);
                }
            }

            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    item.Parent = m_owner;
                    m_owner.Root?.RaiseElementAdded(item);
                }
            }
        }

        protected override void ClearItems()
        {
            List<T> removed = this.ToList();
            base.ClearItems();
            LayoutRoot root = m_owner.Root;
            foreach (T item in removed)
            {
                item.Parent = null;
                root?.RaiseElementRemoved(item);
            }
        }
    }

    /// <summary>
    /// A panel of anchorables, shown side by side.
    /// </summary>
    [Serializable]
    [ContentProperty("Children")]
    public class LayoutPanel : LayoutElement, ILayoutContainer
    {
        public LayoutPanel()
        {
            Children = new LayoutElementCollection<LayoutAnchorable>(this);
        }

        [XmlArrayItem(typeof(LayoutAnchorable))]
        public LayoutElementCollection<LayoutAnchorable> Children { get; private set; }

        IEnumerable<ILayoutElement> ILayoutContainer.Children
        {
            get { return Children; }
        }

        public void RemoveChild(ILayoutElement element)
        {
            Children.Remove(element as LayoutAnchorable);
        }
    }

    /// <summary>
    /// A floating window of the layout (never created by this stand-in).
    /// </summary>
    public class LayoutFloatingWindow : LayoutElement
    {
    }

    /// <summary>
    /// The root of a docking layout: the root panel and the hidden anchorables.
    /// </summary>
    [Serializable]
    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement, ILayoutContainer
    {
        private LayoutPanel m_rootPanel;

        public LayoutRoot()
        {
            RootPanel = new LayoutPanel();
            Hidden = new LayoutElementCollection<LayoutAnchorable>(this);
            FloatingWindows = new ObservableCollection<LayoutFloatingWindow>();
        }

        public event EventHandler<LayoutElementEventArgs> ElementAdded;

        public event EventHandler<LayoutElementEventArgs> ElementRemoved;

        public event EventHandler Updated;

        public LayoutPanel RootPanel
        {
            get { return m_rootPanel; }
            set
            {
                if (m_rootPanel != null)
                {
                    m_rootPanel.Parent = null;
                }

                m_rootPanel = value ?? new LayoutPanel();
                m_rootPanel.Parent = this;
                RaiseUpdated();
            }
        }

        [XmlArrayItem(typeof(LayoutAnchorable))]
        public LayoutElementCollection<LayoutAnchorable> Hidden { get; private set; }

        [XmlIgnore]
        public ObservableCollection<LayoutFloatingWindow> FloatingWindows { get; private set; }

        IEnumerable<ILayoutElement> ILayoutContainer.Children
        {
            get
            {
                yield return RootPanel;
                foreach (LayoutAnchorable anchorable in Hidden)
                {
                    yield return anchorable;
                }
            }
        }

        /// <summary>
        /// Removes <paramref name="element"/> from wherever it stands in the layout.
        /// </summary>
        public void RemoveChild(ILayoutElement element)
        {
            if (element == null)
            {
                return;
            }

            if (element.Parent is ILayoutContainer parent && parent != this)
            {
                parent.RemoveChild(element);
            }
            else if (element is LayoutAnchorable anchorable)
            {
                Hidden.Remove(anchorable);
            }
        }

        internal void RaiseElementAdded(LayoutElement element)
        {
            ElementAdded?.Invoke(this, new LayoutElementEventArgs(element));
            RaiseUpdated();
        }

        internal void RaiseElementRemoved(LayoutElement element)
        {
            ElementRemoved?.Invoke(this, new LayoutElementEventArgs(element));
            RaiseUpdated();
        }

        internal void RaiseUpdated()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }
    }
}
