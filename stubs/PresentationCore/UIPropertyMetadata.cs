// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public class UIPropertyMetadata : PropertyMetadata
	{
		public UIPropertyMetadata()
		{
		}

		public UIPropertyMetadata(object defaultValue)
			: base(defaultValue)
		{
		}

		public UIPropertyMetadata(PropertyChangedCallback propertyChangedCallback)
			: base(propertyChangedCallback)
		{
		}

		public UIPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
			: base(defaultValue, propertyChangedCallback)
		{
		}

		public UIPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback, CoerceValueCallback coerceValueCallback)
			: base(defaultValue, propertyChangedCallback, coerceValueCallback)
		{
		}
	}
}
