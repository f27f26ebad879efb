/*
 * Carries one ancestor's comparison state plus three settable flags about how that ancestor
 * relates to the row below it.
 */
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using System;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    public class NodeAncestorInfo
    {
        public NodeAncestorInfo(ITreeNode ancestor)
        {
            if (ancestor == null)
            {
                throw new ArgumentNullException(nameof(ancestor));
            }

            // The ancestor's item must expose a comparison state; any other item type is rejected
            // with NotSupportedException rather than left without a state.
            IHasSetupComparisonState stateObject = ancestor.Item as IHasSetupComparisonState;

            if (stateObject != null)
            {
                // State is read once here and is not refreshed if the item's state later changes.
                State = stateObject.State;
            }
            else
            {
                throw new NotSupportedException("Ancestor item must implement IHasSetupComparisonState");
            }
        }

        public bool IsLowestInHierarchy
        {
            get;
            set;
        }

        public bool ChildIsLastVisibleNode
        {
            get;
            set;
        }

        public bool HideAncestorLine
        {
            get;
            set;
        }
                
        public SetupComparisonState State
        {
            get;
            set;
        }
    }
}
