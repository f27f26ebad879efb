/*
 * Lists error codes; its only member, valued 0, marks unrecognized messages.
 */
namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    public enum ErrorCode
    {
        UnrecognizedMessage
    }
}
