/*
 * Builds a BitFieldsViewModel for whichever BitFieldChannel is assigned and exposes it through a
 * dependency property whose CLR setter is private, and shows or collapses the color column in the
 * two data grids its template supplies. Setting BitFieldChannel disposes any previous view model
 * before creating the next. ShowColorColumn changes and OnApplyTemplate both go through
 * UpdateColorColumnVisibility, so the flag takes effect whether it is set before or after the
 * template is applied.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ViewModels.Controls
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldsControl : Control
	{
		/// <summary>
		/// Template part names looked up in OnApplyTemplate; a template without one of them leaves
		/// the matching field null and that grid is skipped.
		/// </summary>
		private const string PART_BitfieldsDataGrid = "PART_BitfieldsDataGrid";
		private const string PART_BitfieldEntriesDataGrid = "PART_BitfieldEntriesDataGrid";
		
		public static readonly DependencyProperty BitFieldChannelProperty;
		public static readonly DependencyProperty BitFieldsViewModelProperty;
		public static readonly DependencyProperty ShowColorColumnProperty;
		
		private DataGrid m_partBitfieldsDataGrid;
		private DataGrid m_partBitfieldEntriesDataGrid;
		
		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static BitFieldsControl()
		{
			BitFieldChannelProperty = DependencyProperty.Register("BitFieldChannel", typeof(BitFieldChannel), typeof(BitFieldsControl), new PropertyMetadata(null, OnBitFieldChannelChanged));
			BitFieldsViewModelProperty = DependencyProperty.Register("BitFieldsViewModel", typeof(BitFieldsViewModel), typeof(BitFieldsControl), new PropertyMetadata(null));
			// ShowColorColumn defaults to true, so color columns stay visible until it is set to
			// false.
			ShowColorColumnProperty = DependencyProperty.Register("ShowColorColumn", typeof(bool), typeof(BitFieldsControl), new PropertyMetadata(true, OnShowColorColumnChanged));
			// Points the default style lookup at this type, which is where the control template is
			// expected to come from.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(BitFieldsControl), new FrameworkPropertyMetadata(typeof(BitFieldsControl)));
		}
		
		public BitFieldChannel BitFieldChannel
		{
			get { return (BitFieldChannel)GetValue(BitFieldChannelProperty); }
			set { SetValue(BitFieldChannelProperty, value); }
		}
		
		public BitFieldsViewModel BitFieldsViewModel
		{
			get { return (BitFieldsViewModel)GetValue(BitFieldsViewModelProperty); }
			private set { SetValue(BitFieldsViewModelProperty, value); }
		}
		
		public bool ShowColorColumn
		{
			get { return (bool)GetValue(ShowColorColumnProperty); }
			set { SetValue(ShowColorColumnProperty, value); }
		}
		
		private static void OnBitFieldChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((BitFieldsControl)d).OnBitFieldChannelChanged();
		}
		
		private void OnBitFieldChannelChanged()
		{
			// The old view model is disposed first so it detaches from the previous channel's
			// events; assigning null leaves BitFieldsViewModel null.
			if (BitFieldsViewModel != null)
			{
				BitFieldsViewModel.Dispose();
				BitFieldsViewModel = null;
			}
			
			if (BitFieldChannel != null)
			{
				BitFieldsViewModel = new BitFieldsViewModel(BitFieldChannel);
			}
		}
		
		private static void OnShowColorColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((BitFieldsControl)d).OnShowColorColumnChanged();
		}
		
		private void OnShowColorColumnChanged()
		{
			UpdateColorColumnVisibility();
		}
		
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			
			// A missing part yields null here, while a part that is not a DataGrid throws
			// InvalidCastException.
			m_partBitfieldsDataGrid = (DataGrid)Template.FindName(PART_BitfieldsDataGrid, this);
			m_partBitfieldEntriesDataGrid = (DataGrid)Template.FindName(PART_BitfieldEntriesDataGrid, this);
			
			// Applies a ShowColorColumn value that was set before the grids existed.
			UpdateColorColumnVisibility();
		}
		
		private void UpdateColorColumnVisibility()
		{
			if (m_partBitfieldsDataGrid != null)
			{
				SetColorColumnVisibility(m_partBitfieldsDataGrid);
			}
			
			if (m_partBitfieldEntriesDataGrid != null)
			{
				SetColorColumnVisibility(m_partBitfieldEntriesDataGrid);
			}
		}
		
		private void SetColorColumnVisibility(DataGrid dataGrid)
		{
			if (dataGrid != null)
			{
				foreach (var column in dataGrid.Columns)
				{
					// The loop stops at the first marked column, so in a grid with two marked
					// columns the second keeps its visibility.
					if (ColorColumnIdentifier.GetIsColorColumn(column))
					{
						column.Visibility = (ShowColorColumn) ? Visibility.Visible : Visibility.Collapsed;
						break;
					}
				}
			}
		}
	}
}
