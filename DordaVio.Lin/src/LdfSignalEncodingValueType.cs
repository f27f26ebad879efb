/*
 * Lists the four kinds of entry a signal encoding can hold.
 */
namespace DordaVio.Lin
{
    public enum LdfSignalEncodingValueType
    {
        Physical,
        Logical,
        BinaryCodedDecimal,
        Ascii
    }
}
