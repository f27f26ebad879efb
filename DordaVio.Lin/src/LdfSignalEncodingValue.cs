/*
 * Base for signal encoding entries; each subclass hands its kind to the constructor so consumers
 * can check ValueType before casting.
 */
namespace DordaVio.Lin
{
    public abstract class LdfSignalEncodingValue
    {
        // ----- protected interface -----

        protected internal LdfSignalEncodingValue(LdfSignalEncodingValueType valueType)
        {
            ValueType = valueType;
        }

        // ----- public interface -----

        public LdfSignalEncodingValueType ValueType
        {
            get;
            private set;
        }
    }
}
