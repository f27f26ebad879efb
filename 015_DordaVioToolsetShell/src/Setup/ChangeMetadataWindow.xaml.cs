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
    }
}
