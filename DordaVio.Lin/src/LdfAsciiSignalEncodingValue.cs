namespace DordaVio.Lin
{
    /// <summary>Ascii signal encoding type it maps a physical value into an ASCII string.</summary>
    public class LdfAsciiSignalEncodingValue : LdfSignalEncodingValue
    {
        /// <summary>
        /// Only the base type is fixed here; the ASCII encoding carries no further data, and the
        /// internal constructor keeps creation inside this assembly.
        /// </summary>
        internal LdfAsciiSignalEncodingValue() : base(LdfSignalEncodingValueType.Ascii)
        {
        }
    }
}
