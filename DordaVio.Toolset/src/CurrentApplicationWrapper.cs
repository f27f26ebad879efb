using System;
using System.Windows;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Class that provides access to the Application.Current object.
    /// </summary>
    public sealed class CurrentApplicationWrapper : ICurrentApplicationWrapper
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode is thread-safe, so only one wrapper is ever created
        /// even when first touched from several threads.
        /// </summary>
        private static readonly Lazy<ICurrentApplicationWrapper> s_instance =
            new Lazy<ICurrentApplicationWrapper>(() => new CurrentApplicationWrapper());

        private CurrentApplicationWrapper() { }

        /// <summary>
        /// Gets the singleton.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static ICurrentApplicationWrapper Instance => s_instance.Value;

        /// <summary>
        /// Gets the MainWindow componet.
        /// </summary>
        public Window MainWindow
        {
            // Each access reads Application.Current anew, so these members throw if no WPF
            // application is running.
            get => Application.Current.MainWindow;
            set => Application.Current.MainWindow = value;
        }

        public event SessionEndingCancelEventHandler SessionEnding
        {
            // Handlers attach directly to the application's event; the wrapper keeps no list of
            // its own.
            add => Application.Current.SessionEnding += value;
            remove => Application.Current.SessionEnding -= value;
        }

        public object FindResource(object resourceKey)
        {
            return Application.Current.FindResource(resourceKey);
        }
    }
}
