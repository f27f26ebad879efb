using System.Windows.Input;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// Represents an <see cref="ICommand"/> which utilizes no parameter.
    /// </summary>
    public interface IParameterlessCommand : ICommand
    {
        /// <summary>
        /// Gets or sets a value indicating whether execution of the command is disabled.
        /// </summary>
        bool IsExecuteDisabled { get; set; }
    }
}
