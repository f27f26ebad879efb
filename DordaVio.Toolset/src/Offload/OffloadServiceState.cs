/*
 * Five service states; Idle is zero, the enum's default value.
 */
namespace DordaVio.Toolset.Offload
{
    public enum OffloadServiceState
    {
        Idle = 0,
        Offloading,
        Error,
        Refreshing,
        Deleting
    }
}
