namespace DordaVio.DataAccess
{
    /// <summary>
    /// Defines the observed video resolution. Supports SIF and D1 formats.
    /// </summary>
    public enum VideoResolution
    {
        /// <summary>
        /// SIF is zero, so an unset field reads as SIF, not Unspecified.
        /// </summary>
        SIF,
        D1,
        Unspecified
    }
}
