/*
 * Six named states with fixed integer values 0 through 5.
 */
namespace DordaVio.Toolset.Components
{
    public enum DongleState
    {
        /// <summary>
        /// Zero, so an uninitialized field defaults to NotPresent.
        /// </summary>
        NotPresent = 0,
        Valid = 1,
        Invalid = 2,
        Expired = 3,
        Corrupt = 4,
        Error = 5
    }
}
