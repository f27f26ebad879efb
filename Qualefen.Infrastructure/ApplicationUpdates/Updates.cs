namespace Qualefen.Infrastructure.ApplicationUpdates
{
    using System.Collections.ObjectModel;
    using System.Windows.Markup;

    /// <summary>
    /// The published application updates (the Updates.xml feed, read as XAML): one entry per application.
    /// </summary>
    [ContentProperty("Applications")]
    public class Updates
    {
        /// <summary>
        /// The applications that have releases.
        /// </summary>
        public Collection<Application> Applications { get; set; } = new Collection<Application>();
    }
}
