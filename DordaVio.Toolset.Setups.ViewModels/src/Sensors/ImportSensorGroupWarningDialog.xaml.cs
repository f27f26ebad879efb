using System;
using System.Windows;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Shows which sensors of an imported group go to which inputs; confirming it (true) lets the import go on.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class ImportSensorGroupWarningDialog : Window, IDisposable
    {
        private ImportSensorGroupWarningViewModel m_viewModel;

        public ImportSensorGroupWarningDialog(ImportSensorGroupWarningViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            InitializeComponent();
            Title = SensorViewModelResources.Title_ImportSensorGroupWarning;
            m_viewModel = viewModel;
            m_viewModel.CloseRequest += ViewModel_CloseRequest;
            DataContext = viewModel;
        }

        public void Dispose()
        {
            if (m_viewModel != null)
            {
                m_viewModel.CloseRequest -= ViewModel_CloseRequest;
                m_viewModel = null;
            }
        }

        private void ViewModel_CloseRequest(object sender, EventArgs e)
        {
            DialogResult = true;
        }
    }
}
