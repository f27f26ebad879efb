namespace Qualefen.Infrastructure.ApplicationUpdates
{
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Windows.Markup;

    /// <summary>
    /// An application of the updates feed and its published releases.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    [ContentProperty("Releases")]
    public class Application
    {
        /// <summary>
        /// The full title of the application.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The releases of the application.
        /// </summary>
        public Collection<Release> Releases { get; set; } = new Collection<Release>();
    }
}
