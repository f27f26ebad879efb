/*
 * Explicit values fix each member's integer: Mpeg2 is zero, AutoDetect three.
 */
namespace DordaVio.DataAccess
{
    public enum VideoCompression
    {
        Mpeg2 = 0,
        Mpeg1 = 1,
        Mpeg4 = 2,
        AutoDetect = 3
    }
}
