/*
 * Hosts a modal editor for the relative offload path. It keeps its OK command enabled only while
 * the view model reports CanApply, and it inserts outing property tokens into the path text box at
 * the caret. OK calls the view model's Apply and then closes the window, while Cancel closes
 * without applying.
 */
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace DordaVio.Toolset.Shell.GlobalSettings.Offload
{
    public partial class RelativeOffloadLocationWindow : Window
    {
        /// <summary>
        /// Routed command for inserting a token; its handler takes the token from the command
        /// parameter, or else from the current item in the token list.
        /// </summary>
        public static readonly RoutedCommand InsertToken =
            new RoutedCommand();

        private readonly RelativeOffloadLocationViewModel m_offloadLocationViewModel;

        public RelativeOffloadLocationWindow(
            RelativeOffloadLocationViewModel offloadLocationViewModel)
        {
            if (offloadLocationViewModel == null)
            {
                throw new ArgumentNullException(nameof(offloadLocationViewModel));
            }

            this.m_offloadLocationViewModel = offloadLocationViewModel;

            // Subscribed before the command exists, so the command must be created before
            // UpdateCanOK sets its initial enabled state.
            this.m_offloadLocationViewModel.CanApplyChanged +=
                m_offloadLocationViewModel_CanApplyChanged;

            this.m_okCommand = new ParameterlessCommand(OkCommand_Executed);

            UpdateCanOK();

            InitializeComponent();

            DataContext = this.m_offloadLocationViewModel;
        }

        /// <summary>
        /// Replaces the selected text with the bracketed token and places the caret after it; for
        /// example, text ab with b selected and token Date gives a&lt;Date&gt; with the caret at 1
        /// + 6 = 7.
        /// </summary>
        private void InsertTokenProperty(OutingProperty property)
        {
            var textBox = RelativeOffloadPathTextBox;

            var newText = property.Token;

            var selectionStart = textBox.SelectionStart;
            var selectionLength = textBox.SelectionLength;
            var text = textBox.Text;
            
            // Surround the token with < >
            newText = Properties.Resources.LessThan +
                      newText +
                      Properties.Resources.GreaterThan;

            text = text.Remove(selectionStart, selectionLength);

            // Insert the selected property
            text = text.Insert(selectionStart, newText);

            // Update
            textBox.Text = text;
            // The caret position is set after Text is assigned, because assigning Text moves the
            // caret.
            textBox.SelectionStart = selectionStart + newText.Length;
        }

        private void InsertTokenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var offloadProperty = e.Parameter as OutingProperty;

            if (offloadProperty != null)
            {
                InsertTokenProperty(offloadProperty);

                return;
            }
            
            // Without a parameter, the current item of the token view is used; if neither is an
            // OutingProperty, nothing is inserted.
            offloadProperty = m_offloadLocationViewModel.OffloadPathTokens.CurrentItem as OutingProperty;

            if (offloadProperty != null)
            {
                InsertTokenProperty(offloadProperty);
            }
        }

        private readonly ParameterlessCommand m_okCommand;

        public ICommand OkCommand => this.m_okCommand;

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void m_offloadLocationViewModel_CanApplyChanged(object sender, EventArgs e)
        {
            UpdateCanOK();
        }

        private void UpdateCanOK()
        {
            // Mirrors the view model's CanApply onto the OK command's disabled state.
            this.m_okCommand.IsExecuteDisabled = !this.m_offloadLocationViewModel.CanApply;
        }

        /// <summary>
        /// Applies before closing; Cancel_Click closes without calling Apply.
        /// </summary>
        private void OkCommand_Executed()
        {
            this.m_offloadLocationViewModel.Apply();

            Close();
        }
    }
}
