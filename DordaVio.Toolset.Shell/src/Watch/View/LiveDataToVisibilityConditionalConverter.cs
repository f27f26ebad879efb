using System.Windows;
using DordaVio.Toolset.Converters;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Converts the <see cref="LiveDataView"/> to un-parameterized <see cref="Visibility"/> values.
    /// </summary>
    public class LiveDataToVisibilityConditionalConverter :
        ConditionalConverter<LiveDataView, Visibility>
    {
    }
}
