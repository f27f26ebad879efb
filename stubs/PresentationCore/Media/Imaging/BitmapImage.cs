// A stand-in for WPF's PresentationCore under Mono (see the project file): an image named by its URI or given by a
// stream, never decoded.

using System.IO;

namespace System.Windows.Media.Imaging
{
	public sealed class BitmapImage : ImageSource
	{
		public BitmapImage()
		{
		}

		public BitmapImage(Uri uriSource)
		{
			UriSource = uriSource ?? throw new ArgumentNullException(nameof(uriSource));
		}

		public Uri UriSource { get; }

		public BitmapCacheOption CacheOption { get; set; }

		public Stream StreamSource { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		protected override Freezable CreateInstanceCore() => UriSource == null ? new BitmapImage() : new BitmapImage(UriSource);
	}
}
