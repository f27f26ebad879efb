/*
 * Attached bool property, false by default, that marks a DataGrid column as the color column,
 * which BitFieldsControl shows or collapses to follow its ShowColorColumn flag.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Setups.ViewModels.Controls
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	class ColorColumnIdentifier
	{
		public static readonly DependencyProperty IsColorColumnProperty =
			DependencyProperty.RegisterAttached("IsColorColumn", typeof(bool), typeof(ColorColumnIdentifier), new UIPropertyMetadata(false));
		
		public static bool GetIsColorColumn(DependencyObject obj)
		{
			return (bool)obj.GetValue(IsColorColumnProperty);
		}
			
		public static void SetIsColorColumn(DependencyObject obj, bool value)
		{
			obj.SetValue(IsColorColumnProperty, value);
		}
	}
}
