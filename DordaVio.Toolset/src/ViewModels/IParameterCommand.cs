using System.Windows.Input;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// Represents an <see cref="ICommand"/> which utilizes a parameter.
    /// </summary>
    /// <typeparam name="TParameter">
    /// The type of parameter utilized by the command.
    /// </typeparam>
    public interface IParameterCommand<TParameter> : ICommand
    {
        /// <summary>
        /// Gets or sets a value indicating whether execution of the command is disabled.
        /// </summary>
        bool IsExecuteDisabled { get; set; }
    }
}
