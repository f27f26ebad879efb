/*
 * Lookless control whose static constructor makes WPF resolve its default style by the RowExpander
 * type key.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    public class RowExpander : Control
    {
        static RowExpander()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RowExpander), new FrameworkPropertyMetadata(typeof(RowExpander)));
        }

        public RowExpander()
            : base()
        {
        }
    }
}
