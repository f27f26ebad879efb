// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.IO;

namespace System.Windows.Media.Imaging
{
	public sealed class BitmapImage : ImageSource
	{
		public BitmapCacheOption CacheOption { get; set; }

		public Stream StreamSource { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		protected override Freezable CreateInstanceCore()
		{
			return new BitmapImage();
		}
	}
}
