// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class FrameworkPropertyMetadata : UIPropertyMetadata
	{
		public FrameworkPropertyMetadata()
		{
		}

		public FrameworkPropertyMetadata(object defaultValue)
			: base(defaultValue)
		{
		}

		public FrameworkPropertyMetadata(PropertyChangedCallback propertyChangedCallback)
			: base(propertyChangedCallback)
		{
		}

		public FrameworkPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
			: base(defaultValue, propertyChangedCallback)
		{
		}

		public FrameworkPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback, CoerceValueCallback coerceValueCallback)
			: base(defaultValue, propertyChangedCallback, coerceValueCallback)
		{
		}

		public FrameworkPropertyMetadata(object defaultValue, FrameworkPropertyMetadataOptions flags, PropertyChangedCallback propertyChangedCallback)
			: base(defaultValue, propertyChangedCallback)
		{
			// The options tell layout and bindings, which the stand-in does not make.
		}
	}
}
