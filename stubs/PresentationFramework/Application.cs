// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): an application that never runs.
// As WPF's does, it makes the "pack" URIs of resources known, and it keeps the list of its windows.

using System.IO.Packaging;
using System.Windows.Threading;

namespace System.Windows
{
	public class Application : DispatcherObject
	{
		static Application()
		{
			// PackUriHelper registers the "pack" scheme as it is first used.
			GC.KeepAlive(PackUriHelper.UriSchemePack);
		}

		public Application()
		{
			Current = this;
		}

		public static Application Current { get; private set; }

		public ShutdownMode ShutdownMode { get; set; }

		public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

		public Window MainWindow { get; set; }

		public WindowCollection Windows { get; } = new WindowCollection();

		public object FindResource(object resourceKey)
		{
			if (!Resources.Contains(resourceKey))
			{
				throw new ResourceReferenceKeyNotFoundException("'" + resourceKey + "' resource not found.", resourceKey);
			}
			return Resources[resourceKey];
		}

		/// <summary>
		/// Loads the XAML of a component: nothing is drawn here, so the component keeps what its code sets.
		/// </summary>
		public static void LoadComponent(object component, Uri resourceLocator)
		{
		}
	}
}
