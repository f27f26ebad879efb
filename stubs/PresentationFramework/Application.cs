// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): an application that never runs.
// As WPF's does, it makes the "pack" URIs of resources known, keeps the list of its windows, and exits on Shutdown.

using System.IO.Packaging;
using System.Reflection;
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

		public Window MainWindow { get; set; }

		public WindowCollection Windows { get; } = new WindowCollection();

		public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

		public event SessionEndingCancelEventHandler SessionEnding;

		/// <summary>
		/// As WPF's, once the dispatcher gets to it (the application exits after the work in hand): OnExit with the code.
		/// </summary>
		public void Shutdown(int exitCode)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnExit(new ExitEventArgs(exitCode))));
		}

		protected virtual void OnStartup(StartupEventArgs e)
		{
		}

		protected virtual void OnExit(ExitEventArgs e)
		{
		}

		public object FindResource(object resourceKey)
		{
			if (!Resources.Contains(resourceKey))
			{
				throw new ResourceReferenceKeyNotFoundException("'" + resourceKey + "' resource not found.", resourceKey);
			}
			return Resources[resourceKey];
		}

		/// <summary>
		/// The compiled XAML of a view is not read (nothing is drawn here): the view gets its named elements (the internal
		/// fields the XAML compiler made), each a new element of the type its field declares, as the code behind the view
		/// reaches them.
		/// </summary>
		public static void LoadComponent(object component, Uri resourceLocator)
		{
			if (component == null)
				throw new ArgumentNullException(nameof(component));

			foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				// The compiler makes an internal field of the view for each named element.
				bool isNamedElement = field.IsAssembly && typeof(DependencyObject).IsAssignableFrom(field.FieldType);
				if (!isNamedElement || field.GetValue(component) != null)
					continue;
				// A name on the view's root element names the view itself.
				if (field.FieldType == component.GetType())
					field.SetValue(component, component);
				else if (!field.FieldType.IsAbstract && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
					field.SetValue(component, Activator.CreateInstance(field.FieldType));
			}
		}
	}
}
