/*
 * Keeps an AvalonDock DockingManager from leaving content floating by docking it back into the
 * layout whenever a floating window appears. Attaching subscribes to the manager's layout changes
 * and to the current layout root's floating-window collection, and each addition schedules
 * AutoDock at context-idle priority. AutoDock docks at once if a new anchorable window is not
 * being dragged. Otherwise it watches that window's IsDragging property and docks when the drag
 * ends, tracking each handler per window so it can be removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Interactivity;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace DordaVio.Toolset.Behaviors
{
    [System.Obsolete("This class is obsolete - Use DordaVio.Toolset.Xaml.Behaviors.DockingManagerAutoDockFloatingXamlBehavior instead", true)]
    public sealed class DockingManagerAutoDockFloatingWindowsBehavior : Behavior<DockingManager>
    {
        /// <summary>
        /// Layout root whose FloatingWindows collection is currently subscribed; null when nothing
        /// is hooked.
        /// </summary>
        private LayoutRoot m_layoutRoot;

        /// <summary>
        /// Shared descriptor used to add and remove value-change handlers on each window's
        /// IsDragging property.
        /// </summary>
        private static DependencyPropertyDescriptor s_isDraggingDescriptor = DependencyPropertyDescriptor.FromProperty(LayoutFloatingWindowControl.IsDraggingProperty, typeof(LayoutFloatingWindowControl));
        /// <summary>
        /// Windows waiting for a drag to end, mapped to their registered handler, so no window gets
        /// a second handler and the handler can unregister itself.
        /// </summary>
        private Dictionary<LayoutAnchorableFloatingWindowControl, EventHandler> m_floatingWindows = new Dictionary<LayoutAnchorableFloatingWindowControl, EventHandler>();

        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.LayoutChanged += new EventHandler(AssociatedObject_LayoutChanged);

            HookupLayout();
        }


        protected override void OnDetaching()
        {
            this.AssociatedObject.LayoutChanged -= new EventHandler(AssociatedObject_LayoutChanged);

            UnhookLayout();

            base.OnDetaching();
        }


        private void AssociatedObject_LayoutChanged(object sender, EventArgs e)
        {
            HookupLayout();
        }

        private void HookupLayout()
        {
            // Unhooking first drops the old root's subscription when the manager swaps layouts and
            // prevents a double subscription on the same root.
            UnhookLayout();

            m_layoutRoot = this.AssociatedObject.Layout;
            if (m_layoutRoot != null)
            {
                m_layoutRoot.FloatingWindows.CollectionChanged += new NotifyCollectionChangedEventHandler(m_layoutRoot_FloatingWindows_CollectionChanged);
            }
        }

        private void UnhookLayout()
        {
            if (m_layoutRoot != null)
            {
                m_layoutRoot.FloatingWindows.CollectionChanged -= new NotifyCollectionChangedEventHandler(m_layoutRoot_FloatingWindows_CollectionChanged);
                m_layoutRoot = null;
            }
        }

        void m_layoutRoot_FloatingWindows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                // Removals carry no NewItems and are ignored; additions defer AutoDock until the
                // dispatcher reaches context-idle priority.
                this.Dispatcher.BeginInvoke(new Action(AutoDock), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void AutoDock()
        {
            foreach (var floatingWindow in this.AssociatedObject.FloatingWindows)
            {
                if (floatingWindow is LayoutAnchorableFloatingWindowControl anchorableFloatingWindow && !m_floatingWindows.ContainsKey(anchorableFloatingWindow))
                {
                    // While the window is still being dragged, docking waits until IsDragging
                    // turns false.
                    if (floatingWindow.IsDragging)
                    {
                        EventHandler handler = new EventHandler((s, e) =>
                        {
                            if (!floatingWindow.IsDragging)
                            {
                                DockFloatingPanes();

                                // The lambda cannot refer to itself, so the stored instance is
                                // looked up to remove exactly the handler that was added.
                                if (m_floatingWindows.TryGetValue(anchorableFloatingWindow, out var registeredHandler))
                                {
                                    s_isDraggingDescriptor.RemoveValueChanged(floatingWindow, registeredHandler);
                                    m_floatingWindows.Remove(anchorableFloatingWindow);
                                }
                            }
                        });

                        s_isDraggingDescriptor.AddValueChanged(floatingWindow, handler);
                        m_floatingWindows.Add(anchorableFloatingWindow, handler);
                    }
                    else
                    {
                        DockFloatingPanes();

                        // A single docking pass covers all floating content in the layout, so no
                        // further windows need checking.
                        return;
                    }
                }
            }
        }

        private void DockFloatingPanes()
        {
            // ToList snapshots the descendants because Dock changes the tree being walked.
            foreach (var layoutDocument in m_layoutRoot.Descendents().OfType<LayoutContent>().ToList())
                if (layoutDocument.IsFloating)
                    layoutDocument.Dock();
        }

    }
}
