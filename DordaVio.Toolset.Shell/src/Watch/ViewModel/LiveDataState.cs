/*
 * Five live data states, from Disabled through Active to Error.
 */
namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    public enum LiveDataState {Disabled, Inactive, Active, Warning, Error}
}
