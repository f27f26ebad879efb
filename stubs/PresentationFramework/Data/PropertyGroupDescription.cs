// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Data
{
	public class PropertyGroupDescription : GroupDescription
	{
		public PropertyGroupDescription(string propertyName)
		{
			PropertyName = propertyName;
		}

		public string PropertyName { get; set; }

		public override object GroupNameFromItem(object item, int level, CultureInfo culture)
		{
			return item?.GetType().GetProperty(PropertyName)?.GetValue(item);
		}
	}
}
