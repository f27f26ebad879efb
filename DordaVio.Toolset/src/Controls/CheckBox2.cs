using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls
{
    /// <summary>
    /// Check box that can show the indeterminate state while letting the user click only between
    /// checked and unchecked.
    /// </summary>
    public class CheckBox2 : CheckBox
    {
        public static readonly DependencyProperty PreventUserChoosingIntermediateProperty = DependencyProperty.Register("PreventUserChoosingIntermediate",
            typeof(bool),
            typeof(CheckBox2),
            new UIPropertyMetadata(false));

        public bool PreventUserChoosingIntermediate
        {
            get { return (bool)GetValue(PreventUserChoosingIntermediateProperty); }
            set { SetValue(PreventUserChoosingIntermediateProperty, value); }
        }

        protected override void OnToggle()
        {
            // Without three-state mode the base toggle never reaches null anyway, so the flag has
            // no effect there.
            if (PreventUserChoosingIntermediate && IsThreeState)
            {
                // Not allowed to select the "intermediate" state
                if (IsChecked.HasValue)
                {
                    IsChecked = !IsChecked.Value; // Only two states accessible by the user, toggle them
                }
                else
                {
                    IsChecked = true; // Intermediate state can only have been set programmatically; move on to checked
                }
            }
            else
            {
                base.OnToggle();
            }
        }
    }
}
