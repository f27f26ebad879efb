/*
 * Reports each finished rate and whether it was the highest rate.
 */
namespace DordaVio.Toolset.Telemetry.Service
{
    public interface ITelemetryOutingCallback
    {
        void OnRateComplete(int rate, bool isHighestRate);
    }
}
