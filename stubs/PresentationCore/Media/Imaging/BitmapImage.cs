// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media.Imaging
{
	/// <summary>An image by its address; it is never decoded here.</summary>
	public sealed class BitmapImage : BitmapSource
	{
		public BitmapImage()
		{
		}

		public BitmapImage(Uri uriSource)
		{
			UriSource = uriSource ?? throw new ArgumentNullException(nameof(uriSource));
		}

		public Uri UriSource { get; set; }

		protected override Freezable CreateInstanceCore() => new BitmapImage();

		// Never decoded, it cannot be frozen (Mono's WindowsBase freezes nothing).
		protected override bool FreezeCore(bool isChecking) => false;
	}
}
