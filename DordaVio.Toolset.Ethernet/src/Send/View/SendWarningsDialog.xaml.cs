/*
 * Shows a warnings window bound to the given view model and closes itself when the view model
 * raises Close. The Close subscription is removed both in OnClosing and in Dispose, and Dispose
 * also clears the data context.
 */
using DordaVio.Toolset.Ethernet.Send.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;

namespace DordaVio.Toolset.Ethernet.Send.View
{
   /// <summary>
   /// Interaction logic for SendWarningsDialog.xaml
   /// </summary>
   public partial class SendWarningsDialog : Window
   {
      private SendWarningsDialogViewModel m_viewModel;

      public SendWarningsDialog(SendWarningsDialogViewModel viewModel)
      {
         if (viewModel == null)
         {
            // Rejected before InitializeComponent, so the window is never built without a view
            // model.
            throw new ArgumentNullException("viewModel");
         }

         InitializeComponent();

         DataContext = viewModel;
         m_viewModel = viewModel;
         m_viewModel.Close += m_viewModel_Close;
      }

      /// <inheritdoc />
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing)
      {
         if(disposing)
         {
            if(m_viewModel != null)
            {
               m_viewModel.Close -= m_viewModel_Close;
               m_viewModel = null;
               DataContext = null;
            }
         }
      }

      private void m_viewModel_Close(object sender, EventArgs e)
      {
         Close();
      }

      /// <inheritdoc />
      protected override void OnClosing(CancelEventArgs e)
      {
         // Unsubscribing here stops a later Close from the view model from calling Close again on
         // this window.
         m_viewModel.Close -= m_viewModel_Close;
         base.OnClosing(e); // fire closing event
      }
   }
}
