/*
 * Tells a signal with one scalar value apart from an array-valued one.
 */
namespace DordaVio.Lin
{
    public enum LdfSignalType
    {
        Scalar,
        Array
    }
}
