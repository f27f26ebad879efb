/*
 * Code-behind for the sensors node view. It caches the root view model taken from the data context
 * and adds that view model's navigation command binding to the view. It also drives the import and
 * export button groups from toolbar hover events: hovering one trigger button shows its group and
 * hides the other, and leaving the toolbar hides both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Interaction logic for SensorsNodeView.xaml
    /// </summary>
    [NoAutoTitle, HandlesScrolling]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class SensorsNodeView
    {
        /// <summary>
        /// This is null whenever the data context is not a SensorNodeRootViewModel, so the mouse
        /// handlers check it before use.
        /// </summary>
        private SensorNodeRootViewModel m_sensorsViewModel;

        public SensorsNodeView()
        {
            InitializeComponent();
            DataContextChanged += SensorsNodeView_DataContextChanged;
        }

        /// <summary>
        /// Occurs when the Data Context is changed
        /// </summary>
        private void SensorsNodeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The view model is read from DataContext, which already holds the new value when this
            // event fires.
            m_sensorsViewModel = this.DataContext as SensorNodeRootViewModel;

            if (m_sensorsViewModel != null)
            {
                this.CommandBindings.Add(m_sensorsViewModel.NavigateToElementBinding);
            }
        }

        /// <summary>
        /// Leaving the toolbar hides both button groups.
        /// </summary>
        private void Toolbar_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_sensorsViewModel != null)
            {
                m_sensorsViewModel.ImportButtonsVisible = false;
                m_sensorsViewModel.ExportButtonsVisible = false;
            }
        }

        /// <summary>
        /// The import and export groups are never shown together: showing one sets the other to
        /// hidden.
        /// </summary>
        private void ShowImportButtonsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_sensorsViewModel != null)
            {
                m_sensorsViewModel.ImportButtonsVisible = true;
                m_sensorsViewModel.ExportButtonsVisible = false;
            }
        }

        private void ShowExportButtonsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_sensorsViewModel != null)
            {
                m_sensorsViewModel.ImportButtonsVisible = false;
                m_sensorsViewModel.ExportButtonsVisible = true;
            }
        }
    }
}
