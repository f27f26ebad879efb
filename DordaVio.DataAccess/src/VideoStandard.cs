namespace DordaVio.DataAccess
{
    /// <summary>
    /// Defines the standard used to record the video. Supports NTSC and PAL.
    /// </summary>
    public enum VideoStandard
    {
        /// <summary>
        /// NTSC is zero, so an unset field reads as NTSC, not Unspecified.
        /// </summary>
        NTSC,
        PAL,
        Unspecified
    }
}
