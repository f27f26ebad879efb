/*
 * Code-behind for the streams view. It keeps its DataContext, cast to StreamsRootViewModel, and
 * uses toolbar mouse events to show one button group on hover and hide both when the pointer
 * leaves the toolbar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DordaVio.Toolset.Setups.Streams;
using System;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false), NoAutoTitle]
    [HandlesScrolling]
    public partial class StreamsView : UserControl
    {
        private StreamsRootViewModel m_streamsViewModel;

        public StreamsView()
        {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(StreamsView_DataContextChanged);
        }

        /// <summary>
        /// A DataContext of any other non-null type throws InvalidCastException. A null DataContext
        /// leaves the field null, which every handler checks for before use.
        /// </summary>
        private void StreamsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_streamsViewModel = (StreamsRootViewModel)DataContext;
        }

        private void ShowAddButtonsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_streamsViewModel != null)
            {
                m_streamsViewModel.AddButtonsVisible = true;
                m_streamsViewModel.ImportButtonsVisible = false;
            }
        }

        private void ShowImportButtonsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_streamsViewModel != null)
            {
                m_streamsViewModel.ImportButtonsVisible = true;
                m_streamsViewModel.AddButtonsVisible = false;
            }
        }

        /// <summary>
        /// Leaving the toolbar hides both groups, so neither stays open after hovering.
        /// </summary>
        private void ToolBar_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_streamsViewModel != null)
            {
                m_streamsViewModel.AddButtonsVisible = false;
                m_streamsViewModel.ImportButtonsVisible = false;
            }
        }
    }
}
