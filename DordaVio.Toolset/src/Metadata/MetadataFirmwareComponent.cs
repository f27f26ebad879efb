using System.Collections.ObjectModel;
using System.Linq;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Represents a firmware component entry from a metadata file.
    /// </summary>
    public class FirmwareComponent
    {
        /// <summary>
        /// No validation; may be null.
        /// </summary>
        public string ProductNumber
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get; set;
        }
    }

    /// <summary>
    /// Represents a collection of firmware components.
    /// </summary>
    public class FirmwareComponentCollection : Collection<FirmwareComponent>
    {
        /// <summary>
        /// Exists only to give the collection its own type.
        /// </summary>
        public FirmwareComponentCollection()
           : base()
        {
        }
    }
}
