using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// The dialog that changes the metadata version a setup uses (see <see cref="ChangeMetadataViewModel"/>).
    /// </summary>
    public partial class ChangeMetadataWindow : Window
    {
        public ChangeMetadataWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A tree's selection cannot be bound: the project or model version chosen is handed to the view model.
        /// </summary>
        private void AutoCodingTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((ChangeMetadataViewModel)DataContext).SelectedAutoCodingMetadataViewModel = e.NewValue;
        }
    }
}
