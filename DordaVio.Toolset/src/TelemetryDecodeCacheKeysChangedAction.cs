using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Specifies a delegate to be notified when telemetry decode cache keys change.
    /// </summary>
    /// <param name="keys">The latest set of telemetry decode cache keys</param>
    public delegate void TelemetryDecodeCacheKeysChangedAction(IEnumerable<TelemetryDecodeInformation> keys);
}
