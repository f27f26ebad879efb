namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// The Data section: the devices and RLU files with their outings (DataContext: <see cref="OffloadSectionViewModel"/>).
    /// </summary>
    public partial class OffloadSection : System.Windows.Controls.UserControl
    {
        public OffloadSection()
        {
            InitializeComponent();
        }
    }
}
