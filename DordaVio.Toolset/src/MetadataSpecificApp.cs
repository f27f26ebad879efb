using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The application of a metadata application domain: the shell creates one in each domain the metadata cache
    /// makes, so that the metadata's code finds there the main window to own its dialogs, the comms manager and the
    /// device name cache of the shell (and a WPF application for its resources). Also loads images for the code of a
    /// metadata (and of the Toolset) that runs in the application.
    /// </summary>
    public sealed class MetadataSpecificApp : MarshalByRefObject, IDisposable
    {
        private Application m_application;

        /// <summary>
        /// Creates the application of the current domain; it becomes <see cref="Current"/>.
        /// </summary>
        /// <param name="mainWindowHandle">The handle of the shell's main window.</param>
        /// <param name="commsManager">The shell's comms manager.</param>
        /// <param name="deviceNameCache">The shell's device name cache.</param>
        public MetadataSpecificApp(IntPtr mainWindowHandle, ICommsManager commsManager, IDeviceNameCache deviceNameCache)
        {
            MainWindowHandle = mainWindowHandle;
            CommsManager = commsManager;
            DeviceNameCache = deviceNameCache;

            // A metadata domain has no WPF application of its own; one is made so that resources and branding load.
            if (Application.Current == null)
            {
                m_application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                // The controls' default styles, which the shell's App.xaml merges in its own domain.
                m_application.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/DordaVio.Toolset;component/Controls/ControlStyles.xaml", UriKind.Relative)
                });
            }

            Current = this;
        }

        /// <summary>
        /// Gets the application of the current domain, or null when none was created (or it was disposed).
        /// </summary>
        public static MetadataSpecificApp Current { get; private set; }

        /// <summary>
        /// Gets the handle of the shell's main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; }

        /// <summary>
        /// Gets the shell's comms manager.
        /// </summary>
        public ICommsManager CommsManager { get; }

        /// <summary>
        /// Gets the shell's device name cache.
        /// </summary>
        public IDeviceNameCache DeviceNameCache { get; }

        /// <summary>
        /// The instance lives as long as its domain: it is never disconnected by a lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Ends the application of the domain: it is no longer <see cref="Current"/>.
        /// </summary>
        public void Dispose()
        {
            if (Current == this)
            {
                Current = null;
            }

            m_application = null;
        }

        /// <summary>
        /// Loads an image that an assembly carries as a WPF resource, by its path in the assembly.
        /// </summary>
        public static ImageSource LoadImage(Assembly assembly, string path)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // The pack scheme and the application's resources are made known by Application's type initializer,
            // which must have run before the first pack URI, even where no application object exists yet (the start).
            RuntimeHelpers.RunClassConstructor(typeof(Application).TypeHandle);
            var uri = new Uri(string.Format("pack://application:,,,/{0};component/{1}",
                assembly.GetName().Name, path.Replace('\\', '/').TrimStart('/')), UriKind.Absolute);
            var image = new BitmapImage(uri);
            // Frozen, the image can be used on any thread (the start's error banner is shown by the exception
            // report on its own thread). A resource image is read at once, so it can be frozen.
            if (image.CanFreeze)
                image.Freeze();
            return image;
        }
    }
}
