using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for CompileResultWindow.xaml
    /// </summary>
    public partial class CompileResultWindow : Window
    {

        /// <summary>
        /// Default constructor
        /// </summary>
        public CompileResultWindow()
        {
            // Creates the OK button declared in the XAML; it must run before any control is used.
            this.InitializeComponent();
        }

    }
}
