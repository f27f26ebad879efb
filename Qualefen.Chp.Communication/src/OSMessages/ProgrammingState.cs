/*
 * Two-state programming flag: Idle is value 0 and so the default, Active is 1.
 */
namespace Qualefen.Chp.Communication.OSMessages
{
    public enum ProgrammingState
    {
        Idle,
        Active
    }
}
