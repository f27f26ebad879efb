/*
 * A combo box that forwards typed keys to its view model's tag name filter while the tag editor is
 * open. It takes its ITagsFilterViewModel from DataContext, keeps keyboard focus on itself while
 * the drop-down is open, and clears the name filter when the drop-down closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DordaVio.Toolset.Controls;
using Key = System.Windows.Input.Key;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// Represents a tag filter control allowing you to add and remove the tags that
    /// you want to filter.
    /// </summary>
    public sealed class TagsFilterControl : ComboBox
    {
        #region Fields.

        private ITagsFilterViewModel m_viewModel;

        #endregion Fields.



        #region Constructors.

        public TagsFilterControl()
        {
            this.DataContextChanged += TagsFilterControl_DataContextChanged;
        }

        #endregion Constructors.



        #region Event Handlers.

        private void TagsFilterControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other non-null type makes this cast throw. A null DataContext
            // leaves the field null, and every handler below checks for that.
            m_viewModel = (ITagsFilterViewModel)DataContext;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (m_viewModel != null && m_viewModel.IsEditorOpen)
            {
                // Arrow keys, Delete and the modifier keys are left out so the combo box handles
                // them as usual. Every other key goes to the name filter.
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.Up:
                    case Key.Right:
                    case Key.Down:
                    case Key.Delete:
                    case Key.LeftShift:
                    case Key.RightShift:
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        break;
                    default:
                        FilterControl.OnPreviewKeyDown(m_viewModel.TagNameFilter, e);
                        break;
                }
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            // While the list is open, focus that moves inside the control is pulled back here, so
            // key presses keep reaching OnPreviewKeyDown.
            if (IsDropDownOpen)
            {
                this.Focus();
            }
        }

        protected override void OnDropDownClosed(System.EventArgs e)
        {
            if (m_viewModel != null)
            {
                // Emptying the filter means the next opening of the list starts unfiltered.
                m_viewModel.TagNameFilter.Filter = string.Empty;
            }
        }

        #endregion Event Handlers.
    }
}
