using System.Windows;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The members of the running WPF application that the Toolset uses, so they can be replaced
    /// where no application runs.
    /// </summary>
    public interface ICurrentApplicationWrapper
    {
        Window MainWindow { get; set; }

        event SessionEndingCancelEventHandler SessionEnding;

        object FindResource(object resourceKey);
    }
}
