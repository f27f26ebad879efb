// A stand-in for AvalonDock's layout content and anchorable (AvalonDock is not served by any registry): only the
// members the project calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Where <see cref="LayoutAnchorable.AddToLayout"/> places a new anchorable.
    /// </summary>
    [Flags]
    public enum AnchorableShowStrategy : byte
    {
        Most = 0x0001,
        Left = 0x0002,
        Right = 0x0004,
        Top = 0x0010,
        Bottom = 0x0020,
    }

    /// <summary>
    /// A piece of content shown in the layout: a title, the id that matches it to its owner, and the content itself
    /// (not saved with the layout).
    /// </summary>
    [Serializable]
    public abstract class LayoutContent : LayoutElement
    {
        private string m_title;

        [XmlAttribute]
        public string Title
        {
            get { return m_title; }
            set
            {
                m_title = value;
                Root?.RaiseUpdated();
            }
        }

        [XmlAttribute]
        public string ContentId { get; set; }

        [XmlIgnore]
        public object Content { get; set; }
    }

    /// <summary>
    /// Content that can be docked, hidden or closed.
    /// </summary>
    [Serializable]
    public class LayoutAnchorable : LayoutContent
    {
        public LayoutAnchorable()
        {
            CanAutoHide = true;
        }

        /// <summary>
        /// Raised before the anchorable is hidden; setting Cancel keeps it shown.
        /// </summary>
        public event EventHandler<CancelEventArgs> Hiding;

        [XmlAttribute]
        public bool CanAutoHide { get; set; }

        /// <summary>
        /// Gets whether the anchorable sits in the root's hidden list.
        /// </summary>
        [XmlIgnore]
        public bool IsHidden
        {
            get { return Parent is LayoutRoot; }
        }

        /// <summary>
        /// Moves the anchorable out of its panel into the root's hidden list, unless a Hiding handler cancels.
        /// </summary>
        public void Hide()
        {
            if (IsHidden)
            {
                return;
            }

            var args = new CancelEventArgs();
            Hiding?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }

            LayoutRoot root = Root;
            Parent?.RemoveChild(this);
            root?.Hidden.Add(this);
        }

        /// <summary>
        /// Adds the anchorable to the root panel of <paramref name="manager"/>'s layout: first when the strategy asks
        /// for the left or top, last otherwise.
        /// </summary>
        public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            if (Parent != null)
            {
                throw new InvalidOperationException("The anchorable is already in a layout.");
            }

            LayoutPanel panel = manager.Layout.RootPanel;
            if ((strategy & (AnchorableShowStrategy.Left | AnchorableShowStrategy.Top)) != 0)
            {
                panel.Children.Insert(0, this);
            }
            else
            {
                panel.Children.Add(this);
            }
        }
    }
}
