using System;
using System.Globalization;
using System.Windows;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    ///     View model for the Offload Settings dialog.
    /// </summary>
    public class OffloadSettingsViewModel
    {
        readonly OffloadOptions m_offloadOptions;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="offloadOptions">Offload options to edit</param>
        public OffloadSettingsViewModel(OffloadOptions offloadOptions)
        {
            if (offloadOptions == null)
            {
                throw new ArgumentNullException("offloadOptions");
            }
            m_offloadOptions = offloadOptions;

            // The dialog edits copies of Location and Session, so nothing reaches the options
            // until Apply runs and Cancel leaves them untouched.
            Location = m_offloadOptions.Location;
            Session = m_offloadOptions.Session.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        ///     Offload location settable from the dialog.
        /// </summary>
        public String Location { get; set; }

        /// <summary>
        ///     Locations collection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<String> Locations
        {
            get
            {
                // Deletions from the dialog act directly on the options' own collection, so they
                // stay in effect even when the dialog is cancelled.
                return m_offloadOptions.Locations;
            }
        }

        /// <summary>
        ///     Session number.
        /// </summary>
        public String Session { get; set; }

        /// <summary>
        ///     Applies the options modified from the dialog.
        /// </summary>
        public void Apply()
        {
            m_offloadOptions.Location = Location;
            Int32 session;
            // Text that does not parse as an Int32 in the current culture, including empty text or
            // a value outside the Int32 range, leaves the stored session unchanged without any
            // message.
            if (Int32.TryParse(Session, NumberStyles.Integer, CultureInfo.CurrentCulture, out session))
            {
                m_offloadOptions.Session = session;
            }
        }
    }

    /// <summary>
    ///     Settings dialog for offload.
    /// </summary>
    public partial class OffloadSettingsWindow : Window
    {
        readonly OffloadSettingsViewModel m_viewModel;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="viewModel">View model</param>
        public OffloadSettingsWindow(OffloadSettingsViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            InitializeComponent();
            
            // The view model is kept after InitializeComponent so the click handlers can reach it;
            // the XAML bindings reach it through DataContext.
            m_viewModel = viewModel;
            DataContext = m_viewModel;
        }

        private void DeleteLocationButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag is bound to the item string, so Remove drops the first entry
            // equal to it; duplicate entries are removed one per click.
            m_viewModel.Locations.Remove( (String)((FrameworkElement)sender).Tag );
        }
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            m_viewModel.Apply();
            Close();
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
