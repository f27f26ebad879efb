namespace DordaVio.Toolset
{
    /// <summary>
    /// The byte order of a value laid out in a message.
    /// </summary>
    public enum Endianness
    {
        Little,

        Big
    }
}
