// A stand-in for WPF's PresentationCore under Mono (see the project file): an image named by its URI, never decoded.

namespace System.Windows.Media.Imaging
{
	public sealed class BitmapImage : ImageSource
	{
		public BitmapImage(Uri uriSource)
		{
			UriSource = uriSource ?? throw new ArgumentNullException(nameof(uriSource));
		}

		public Uri UriSource { get; }

		protected override Freezable CreateInstanceCore() => new BitmapImage(UriSource);
	}
}
