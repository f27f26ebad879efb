/*
 * Declares a telltale service contract where callbacks and telltale clients subscribe and
 * unsubscribe through separate overloads, with current telltales keyed by string and a change
 * event.
 */
using System;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    using Diagnostics;
    using Metadata;
    public interface ITelltaleService
    {
        void Subscribe(ITelltaleServiceCallback callback);

        void Unsubscribe(ITelltaleServiceCallback callback);

        void Subscribe(IEnumerable<ITelltaleClient> clients);

        void Unsubscribe(IEnumerable<ITelltaleClient> clients);

        IDictionary<string, TelltaleInformation> Telltales { get; }

        event EventHandler TelltalesChanged;

        /// <summary>
        /// These three properties each return a telltale name as a string.
        /// </summary>
        string LapNumberTelltale { get; }

        string OutingNumberTelltale { get; }

        string ValidityTelltale { get; }
    }
}
