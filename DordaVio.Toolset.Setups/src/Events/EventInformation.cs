/*
 * Holds the numeric id of an event placed in a band, combining the band in the upper 16 bits with
 * the event's position inside the band in the lower 16 bits, and caches the result until the
 * position is reassigned.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class EventInformation : IEventInformation
    {
        private uint? m_id;
        private ushort? m_idInBand;

        internal EventInformation(ushort band)
        {
            Band = band;
        }

        public uint Id
        {
            get
            {
                if (!m_id.HasValue)
                {
                    // For example, Band 3 with IdInBand 5 gives 3 << 16 | 5 = 196613 (0x00030005).
                    m_id = (uint)Band << 16 | IdInBand;
                }
                return m_id.Value;
            }
        }

        internal ushort Band
        {
            get;
            private set;
        }

        internal ushort IdInBand
        {
            get
            {
                if (!m_idInBand.HasValue)
                {
                    // Until a position is assigned, this reads as 0.
                    return 0;
                }
                return m_idInBand.Value;
            }
            set
            {
                m_idInBand = value;
                // Clears the cached id so the next read of Id recomputes it from the new position.
                m_id = null;
            }
        }
    }
}
