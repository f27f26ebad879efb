using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// Shows the progress of a cloning operation and closes itself once the operation has completed.
    /// </summary>
    public sealed class CloningProgressWindow : Window
    {
        private readonly CloningActionViewModel m_viewModel;

        public CloningProgressWindow(CloningActionViewModel viewModel)
        {
            m_viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var state = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
            state.SetBinding(TextBlock.TextProperty, new Binding(nameof(CloningActionViewModel.State)));
            var panel = new StackPanel { Margin = new Thickness(12), MinWidth = 300 };
            panel.Children.Add(state);
            panel.Children.Add(new ProgressBar { Height = 14, IsIndeterminate = true });
            Content = panel;

            m_viewModel.IsCompletedChanged += ViewModel_IsCompletedChanged;
            Closed += (sender, e) => m_viewModel.IsCompletedChanged -= ViewModel_IsCompletedChanged;
            Loaded += (sender, e) =>
            {
                if (m_viewModel.IsCompleted)
                {
                    Close();
                }
            };
        }

        private void ViewModel_IsCompletedChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                if (m_viewModel.IsCompleted && IsLoaded)
                {
                    Close();
                }
            }));
        }
    }
}
