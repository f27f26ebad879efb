using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// One property compared between the source and target objects, with a display name, a
    /// comparison state and swap support.
    /// </summary>
    public interface IPropertyPairViewModel : IHasDisplayName, IHasSetupComparisonState, ISwappable
    {
        /// <summary>
        /// Gets the value of the source object's property. 
        /// This is typically a primitive value such as string or int, however in can also be
        ///   any object type.
        /// </summary>
        object SourceValue { get; }

        /// <summary>
        /// Gets the value of the target object's property. 
        /// This is typically a primitive value such as string or int, however in can also be
        ///   any object type.
        /// </summary>
        object TargetValue { get; }
    }
}
