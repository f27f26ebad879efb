/*
 * Records one schedule table slot: a command string and its delay in milliseconds, kept as a
 * double so fractional delays survive, both fixed after construction.
 */
namespace DordaVio.Lin
{
    public sealed class LdfScheduleTableEntry
    {
        // ----- protected interface -----

        internal LdfScheduleTableEntry(string command, double delayTimeMs)
        {
            Command = command;
            DelayTimeMs = delayTimeMs;
        }

        // ----- public interface -----

        public string Command
        {
            get;
            private set;
        }

        public double DelayTimeMs
        {
            get;
            private set;
        }
    }
}
