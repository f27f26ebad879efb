/*
 * Classifies each repository state of a setup for two separate decisions: whether it counts as an
 * error, and whether it carries over to a new view model. The two answers are independent. For
 * example, Corrupt is an error that still propagates, while ReadOnly is neither. Any value outside
 * the listed cases throws UnexpectedEnumValueException.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    internal static class SetupInRepositoryStateExtensions
    {
        public static bool IsErrorState(this SetupInRepositoryState state)
        {
            switch (state)
            {
                case SetupInRepositoryState.Normal:
                case SetupInRepositoryState.Open:
                case SetupInRepositoryState.NotSupported:
                case SetupInRepositoryState.ReadOnly:
                    return false;

                case SetupInRepositoryState.IOError:
                case SetupInRepositoryState.Corrupt:
                    return true;

                default:
                    throw new global::DordaVio.UnexpectedEnumValueException("state", (int)state, typeof(SetupInRepositoryState));
            }
        }

        public static bool ShouldPropagateToNewViewModel(this SetupInRepositoryState state)
        {
            switch (state)
            {
                case SetupInRepositoryState.Normal:
                case SetupInRepositoryState.Open:
                case SetupInRepositoryState.Corrupt:
                case SetupInRepositoryState.NotSupported:
                    return true;

                case SetupInRepositoryState.IOError:
                case SetupInRepositoryState.ReadOnly:
                    return false;

                default:
                    throw new global::DordaVio.UnexpectedEnumValueException("state", (int)state, typeof(SetupInRepositoryState));
            }
        }
    }
}
