// A stand-in for AvalonDock's layout model (AvalonDock is not served by any registry): a root holding one panel of
// anchorable panes' contents and the hidden anchorables, serializable with XmlSerializer; only the members the project calls.
namespace Xceed.Wpf.AvalonDock.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// An element of a docking layout.
    /// </summary>
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }

        LayoutRoot Root { get; }
    }

    /// <summary>
    /// A layout element that holds other elements.
    /// </summary>
    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }

        void RemoveChild(ILayoutElement element);
    }

    /// <summary>
    /// The base of every layout element: knows its parent and, through it, the root.
    /// </summary>
    [Serializable]
    public abstract class LayoutElement : ILayoutElement
    {
        [XmlIgnore]
        public ILayoutContainer Parent { get; internal set; }

        [XmlIgnore]
        public LayoutRoot Root
        {
            get
            {
                ILayoutElement element = this;
                while (element.Parent != null)
                {
                    element = element.Parent;
                }

                return element as LayoutRoot;
            }
        }
    }

    /// <summary>
    /// Raised by the root when an element enters or leaves the layout.
    /// </summary>
    public class LayoutElementEventArgs : EventArgs
    {
        public LayoutElementEventArgs(LayoutElement element)
        {
            Element = element;
        }

        public LayoutElement Element { get; private set; }
    }

    /// <summary>
    /// Walks a layout tree.
    /// </summary>
    public static class LayoutElementExtensions
    {
        /// <summary>
        /// Gets every element below <paramref name="element"/>, depth first.
        /// </summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            if (element is ILayoutContainer container)
            {
                foreach (ILayoutElement child in container.Children)
                {
                    yield return child;
                    foreach (ILayoutElement descendent in child.Descendents())
                    {
                        yield return descendent;
                    }
                }
            }
        }
    }
}
