using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// An <see cref="EventInformationCache"/> is used to manage (and map) event string names to the appropriate numeric event id
    /// during the creation and management of event messages for output to a setup.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class EventInformationCache : InformationCacheDictionary<EventKey, IEventInformation>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EventInformationCache"/> class.
        /// </summary>
        internal EventInformationCache()
        {
            // Documented.
        }

        protected override void OnPrepareForCompilation()
        {
            base.OnPrepareForCompilation();
            // In-band ids are handed out per band in the order Values enumerates: the first event
            // in a band gets 0, the next gets 1, and so on. Fixed-id entries are skipped and keep
            // their ids.
            Dictionary<ushort, ushort> bandIds = new Dictionary<ushort, ushort>();
            foreach (IEventInformation value in Values)
            {
                EventInformation information = value as EventInformation;
                if (information != null)
                {
                    if (bandIds.ContainsKey(information.Band))
                    {
                        information.IdInBand = bandIds[information.Band];
                        // The next-id counter wraps to 0 after 65535 is handed out, so 0 here
                        // means the band already holds 65536 events.
                        if (information.IdInBand == 0)
                        {
                            throw new NotSupportedException("Too many events to allocate to band.");
                        }
                        bandIds[information.Band] = (ushort)(information.IdInBand + 1);
                    }
                    else
                    {
                        information.IdInBand = 0;
                        bandIds[information.Band] = 1;
                    }
                }
            }
        }

        #endregion
    }
}
