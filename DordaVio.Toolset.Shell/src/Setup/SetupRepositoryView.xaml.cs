using DordaVio.Toolset.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for SetupRepositoryView.xaml
    /// </summary>
    public partial class SetupRepositoryView
    {
        /// <summary>
        /// Infinite space lets Measure report each control's full width with its text shown.
        /// </summary>
        private static Size s_infiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

        private SetupRepositoryViewModel m_viewModel;
        private SetupDataGridView m_dataGridView;
        private System.Collections.Generic.IEnumerable<RoundButton> m_expandableButtons;
        private double m_maximumToolbarWidth;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupRepositoryView"/> class.
        /// </summary>
        public SetupRepositoryView()
        {
            InitializeComponent();

            Loaded += SetupRepositoryView_Loaded;
            DataContextChanged += SetupRepositoryView_DataContextChanged;
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // This must run before SizeChanged is attached, because the handler reads
            // m_expandableButtons, which is null until it is set here.
            CalculateMaximumToolbarWidth();
            PART_RootGrid.SizeChanged += PART_RootGrid_SizeChanged;
        }

        /// <summary>
        /// Provides handling for the <see cref="E:System.Windows.UIElement.PreviewKeyDown" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Input.KeyEventArgs" /> that contains the event data.</param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e == null)
                throw new System.ArgumentNullException(nameof(e));

            base.OnPreviewKeyDown(e);

            if (m_viewModel != null)
            {
                // Arrow, Delete and modifier keys are left to normal routing, which ends in the
                // data grid through OnKeyDown.
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.Up:
                    case Key.Right:
                    case Key.Down:
                        break;
                    case Key.Delete:
                    case Key.LeftShift:
                    case Key.RightShift:
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        break;

                    default:
                        // While the tags editor is open, typed keys stay in the editor instead of
                        // going to the name filter.
                        if (!(m_viewModel.TagsFilterViewModel.IsEditorOpen))
                        {
                            FilterControl.OnPreviewKeyDown(m_viewModel.Filter.NameFilter, e);
                            break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Invoked when an unhandled <see cref="E:System.Windows.Input.Keyboard.KeyDown" /> attached event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.Input.KeyEventArgs" /> that contains the event data.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e == null)
                throw new System.ArgumentNullException(nameof(e));

            base.OnKeyDown(e);

            // Keys handled earlier, for example by the name filter, do not reach the grid.
            if (!e.Handled)
            {
                m_dataGridView?.ProcessKeyDown(e);
            }
        }

        private void SetupRepositoryView_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is looked up once on Loaded; until then key presses are not forwarded.
            m_dataGridView = (SetupDataGridView)PiVisualTreeHelper.FindObjectWithType(this, System.Windows.DependencyObjectType.FromSystemType(typeof(SetupDataGridView)), searchLevel: 5);
        }

        private void SetupRepositoryView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_viewModel = ((SetupRepositoryViewModel)DataContext);
        }

        private void CalculateMaximumToolbarWidth()
        {
            var children = PART_Toolbar.Children.OfType<Control>().ToList();
            // The remove button is left out here, so its text is never hidden.
            m_expandableButtons = children.OfType<RoundButton>().Where(b => b != PART_RemoveButton).ToList();

            m_maximumToolbarWidth = 0;

            // With the maximum reset to 0, the width comparison is false and all text is made
            // visible, so the measure below includes it.
            SetButtonTextVisibility();

            foreach (Control control in children.Concat(new[] { PART_RemoveButton }))
            {
                control.Measure(s_infiniteSize);

                m_maximumToolbarWidth += control.DesiredSize.Width;
            }

            // The full width is known now, so the text is hidden if the toolbar is already
            // narrower than the width needed.
            SetButtonTextVisibility();
        }

        private void PART_RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetButtonTextVisibility();
        }

        private void SetButtonTextVisibility()
        {
            // The text is shown or hidden on all buttons together. For example, a 300 wide toolbar
            // with a 350 wide total hides all button text.
            var visibility = PART_Toolbar.ActualWidth < m_maximumToolbarWidth ? Visibility.Collapsed : Visibility.Visible;
            foreach (var button in m_expandableButtons)
            {
                button.TextVisibility = visibility;
            }
        }
    }
}
