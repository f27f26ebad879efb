namespace DordaVio.Lin
{
    /// <summary>
    /// Binary coded decimal signal encoding type which maps a physical value into a binary coded decimal value.
    /// </summary>
    public class LdfBinaryCodedDecimalSignalEncodingValue : LdfSignalEncodingValue
    {
        /// <summary>
        /// Carries no data beyond its encoding type; the internal constructor keeps creation inside
        /// this assembly.
        /// </summary>
        internal LdfBinaryCodedDecimalSignalEncodingValue() : base(LdfSignalEncodingValueType.BinaryCodedDecimal)
        {
        }
    }
}
