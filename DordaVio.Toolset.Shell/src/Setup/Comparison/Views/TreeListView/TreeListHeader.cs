/*
 * Lookless control whose static constructor makes WPF resolve its default template and style by
 * the TreeListHeader type key.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    public class TreeListHeader : Control
    {
        static TreeListHeader()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListHeader), new FrameworkPropertyMetadata(typeof(TreeListHeader)));
        }

        public TreeListHeader()
            : base()
        {
        }
    }
}
