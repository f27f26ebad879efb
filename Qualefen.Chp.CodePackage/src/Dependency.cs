namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// CHP Dependency.
    /// The dependency uses CODE file names and versions to identify required CODE files. This
    /// information is used when installing a CHP package. It is not possible to install a
    /// package if it depends on CODE files which are not currently installed. The user interface
    /// shall maintain a table of installed CODE files so the dependency may be resolved at installation-time.
    /// </summary>
    /// <remarks>
    /// If Version information is to be captured at the Component level, rather than the
    /// <see cref="CodeFile" /> level, then care should be taken to name each of the Components
    /// uniquely and avoid typos in the dependency manifest fields.
    /// </remarks>
    public class Dependency
    {
        /// <summary>
        /// Name of the dependency.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public Dependency()
        {
        }
    }
}
