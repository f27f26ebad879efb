using System.Collections.Generic;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Comparer for two event data instances, to check both their ID and the actual time in MuTEX format.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class EventDataComparer : IEqualityComparer<EventData>
    {
        private static readonly EventDataComparer s_instance = new EventDataComparer();

        /// <summary>
        /// Initializes a new instance of the <see cref="EventDataComparer"/> class.
        /// </summary>
        private EventDataComparer()
        {
        }

        /// <summary>
        /// Gets the single instance of this comparer.
        /// </summary>
        public static EventDataComparer Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        ///   Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x"> The first object of type <see cref="EventData" /> to compare.</param>
        /// <param name="y"> The second object of type <see cref="EventData" /> to compare.</param>
        /// <returns>
        /// true if the specified objects are equal; otherwise, false.
        /// </returns>
        public bool Equals(EventData x, EventData y)
        {
            return x == null ? y == null : (y != null && x.Id == y.Id && x.Timestamp == y.Timestamp);
        }

        /// <summary>
        ///   Returns a hash code for the specified object.
        /// </summary>
        /// <param name="obj"> The <see cref="EventData" /> for which a hash code is to be returned.</param>
        public int GetHashCode(EventData obj)
        {
            return obj != null ? obj.Id.GetHashCode() ^ obj.Timestamp.GetHashCode() : 0;
        }
    }
}
