/*
 * Holds one physical-range entry of a signal encoding: a raw integer range from Min to Max with a
 * gain, an offset and a text label, all fixed once the internal constructor runs, and tagged
 * Physical through the base class.
 */
namespace DordaVio.Lin
{
    public sealed class LdfPhysicalSignalEncodingValue
        : LdfSignalEncodingValue
    {
        // ----- protected interface -----

        internal LdfPhysicalSignalEncodingValue(int min, int max, double gain, double offset, string text)
            : base(LdfSignalEncodingValueType.Physical)
        {
            Min = min;
            Max = max;
            // Gain and Offset are only stored; nothing here scales raw values with them.
            Gain = gain;
            Offset = offset;
            Text = text;
        }

        // ----- public interface -----

        public int Min
        {
            get;
            private set;
        }

        public int Max
        {
            get;
            private set;
        }

        public double Gain
        {
            get;
            private set;
        }

        public double Offset
        {
            get;
            private set;
        }

        public string Text
        {
            get;
            private set;
        }
    }
}
