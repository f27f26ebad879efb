/*
 * Child list of one tree node that keeps each item's Parent pointing at the owner: inserting
 * detaches a node from its previous parent, removing clears Parent, and replacing is a removal
 * followed by an insertion.
 */
using System;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{          
    public class TreeNodeCollection : Collection<ITreeNode>
    {
        public TreeNodeCollection(ITreeNode owner)
        {
            this.m_owner = owner;
        }

        protected override void ClearItems()
        {
            // Removes from the end one item at a time so each removal goes through RemoveItem and
            // clears that node's Parent.
            while (this.Count != 0)
            {
                this.RemoveAt(this.Count - 1);
            }
        }
        protected override void InsertItem(int index, ITreeNode item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            // A node whose Parent is already the owner is skipped, so it is never added twice.
            if (item.Parent != this.m_owner)
            {
                if (item.Parent != null)
                {
                    item.Parent.Children.Remove(item);
                }
                item.Parent = this.m_owner;
                base.InsertItem(index, item);
            }
        }
        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, ITreeNode item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            // If item is already a child at a different index, InsertItem skips it and the list
            // ends up one shorter.
            this.RemoveAt(index);
            this.InsertItem(index, item);
        }

        private readonly ITreeNode m_owner;
    }
}
