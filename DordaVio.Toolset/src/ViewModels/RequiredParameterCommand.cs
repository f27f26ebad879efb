using System;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// A <see cref="ParameterCommand{TParameter}"/> that cannot execute without a parameter.
    /// </summary>
    public class RequiredParameterCommand<TParameter> : ParameterCommand<TParameter>, IParameterCommand<TParameter>
    {
        public RequiredParameterCommand(Action<TParameter> execute)
            : base(execute)
        {
        }

        public new bool CanExecute(object parameter) => parameter != null && base.CanExecute(parameter);

        public new void Execute(object parameter)
        {
            if (parameter != null)
                base.Execute(parameter);
        }
    }
}
