using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Encapsulates the concept of an ephemeral service that is interested in extracting Telltale data.
    /// </summary>
    public interface ITelltaleClient
    {
        /// <summary>
        /// Gets the name of the primary channel of Telltale data that data will be extracted from.
        /// </summary>
        string TelltaleChannelName { get; }

        /// <summary>
        /// Called when new values are extracted from Telltale channel data.
        /// </summary>
        void ValuesUpdated(IDictionary<int, double> valuesByLapNumber);
    }
}
