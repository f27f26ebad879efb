// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public struct GridLength
	{
		public GridLength(double pixels)
		{
			Value = pixels;
			IsAuto = false;
		}

		public static GridLength Auto => new GridLength { IsAuto = true, Value = 1 };

		public double Value { get; private set; }

		public bool IsAuto { get; private set; }
	}
}
